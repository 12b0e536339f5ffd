/*
 * Holds one home-page menu group with a title, its card entries, a VIP flag and an optional
 * expansion state, all fixed at construction and exposed read-only.
 */
using System.Collections.Generic;
using System.Linq;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Views
{
    /// <summary>
    /// 首页功能分组，支持普通入口和可展开的专项入口。
    /// </summary>
    public sealed class HomeMenuSection
    {
        /// <summary>
        /// 展开入口的状态；普通分组保持为空。
        /// </summary>
        public MenuExpansionState? Expansion { get; }

        public string Title { get; }

        public IReadOnlyList<CardMenu> Items { get; }

        public bool RequiresVip { get; }

        public HomeMenuSection(
            string title,
            IEnumerable<CardMenu> items,
            bool requiresVip = false,
            MenuExpansionState? expansion = null)
        {
            Expansion = expansion;
            Title = title;
            // Copies the items into a new list, so later changes to the caller's sequence don't
            // alter Items; a null sequence throws here.
            Items = items.ToList();
            RequiresVip = requiresVip;
        }
    }
}
