/*
 * Question kinds with explicit values 1 to 3.
 */
namespace IxmeVel.Windows.Models;

public enum QuestionType
{
    Single = 1,
    Multiple = 2,
    Answer = 3
}
