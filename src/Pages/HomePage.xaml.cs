/*
 * Chooses the XAML data template for each row of a tree list and each tab of a tab strip by
 * testing the bound item's runtime type against HomePage's nested row and tab classes. Each
 * selector's template properties are meant to be set from markup; an unset property yields null
 * for its type.
 */
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;

namespace Taldeno.Pages
{
    public class TreeRowSelector : DataTemplateSelector
    {
        public DataTemplate WelcomeRowTemplate { get; set; }

        public DataTemplate SkillRowTemplate { get; set; }

        public DataTemplate ShortcutRowTemplate { get; set; }

        public DataTemplate TrophyRowTemplate { get; set; }

        /// <summary>
        /// Type tests run in order, and the first match returns.
        /// </summary>
        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            if (item is HomePage.SkillRow)
            {
                return SkillRowTemplate;
            }

            if (item is HomePage.ShortcutRow) 
            {
                return ShortcutRowTemplate;
            }

            if (item is HomePage.WelcomeRow)
            {
                return WelcomeRowTemplate;
            }

            if (item is HomePage.TrophyRow)
            {
                return TrophyRowTemplate;
            }

            // Items of any other type, and null items, fall through to the base selector.
            return base.SelectTemplateCore(item, container);
        }
    }

    public class TabSelector : DataTemplateSelector
    {
        public DataTemplate TreeTabTemplate { get; set; }

        public DataTemplate AddTabTemplate { get; set; }

        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            if (item is HomePage.TreeTab)
            {
                return TreeTabTemplate;
            }

            if (item is HomePage.AddTab)
            {
                return AddTabTemplate;
            }

            // Anything that is neither a tree tab nor an add tab gets the base selector's result.
            return base.SelectTemplateCore(item, container);
        }
    }
}
