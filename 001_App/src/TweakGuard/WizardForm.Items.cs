using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace TweakGuard
{
    internal sealed partial class WizardForm
    {
        /// <summary>
        /// The current step's entries that pass the text filter (name, source, category or detail)
        /// and the state filter (1 and 2 a state text, 3 the chosen ones). With the config keys
        /// hidden, the config step lists only the chosen keys.
        /// </summary>
        private IEnumerable<OptimizationEntry> GetVisibleItems()
        {
            if (inventory == null) return Enumerable.Empty<OptimizationEntry>();
            string text = filter.Text.Trim();
            int state = stateFilter.SelectedIndex;
            return inventory.Options[step].Where(u =>
                (step != 2 || showConfigKeys || chosen.Contains(u))
                && (text.Length == 0 || new[] { u.Name, u.Source, u.Category, u.Detail }.Any(v => v != null && v.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0))
                && (state <= 0 || (state == 1 && u.State == StringTable.GetCachedString336()) || (state == 2 && u.State == StringTable.GetCachedString337()) || (state == 3 && chosen.Contains(u))));
        }
    }
}
