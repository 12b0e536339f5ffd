/*
 * Enumerations for hover-window states and suspension reasons, question shortcut actions, and
 * practice-history tabs.
 */
namespace IxmeVel.Windows.Models;

public enum HoverWindowState
{
    Hidden,
    Showing,
    Visible,
    Hiding,
    Suspended
}

public enum SuspensionReason
{
    WindowMoving,
    WindowResizing,
    TextEditing,
    MenuPresented,
    PopupPresented,
    DragAndDrop,
    ModalPresented,
    ManualPause
}

public enum QuestionShortcutAction
{
    OptionA,
    OptionB,
    OptionC,
    OptionD,
    Confirm
}

/// <summary>
/// Tab values reuse QuestionType numbers, so Practice is 1 and Paper is 2.
/// </summary>
public enum PracticeHistoryTab
{
    Practice = (int)QuestionType.Single,
    Paper = (int)QuestionType.Multiple
}
