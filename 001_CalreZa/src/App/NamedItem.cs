using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Immutable name and priority pair; GetPriority returns the priority.
    /// </summary>
    internal sealed class NamedItem
    {
        private readonly string name;

        private readonly ItemPriority priority;

        public NamedItem(string name, ItemPriority priority)
        {
            this.name = name;
            this.priority = priority;
        }

        [SpecialName]
        public string GetName() => name;

        [SpecialName]
        public ItemPriority GetPriority() => priority;
    }
}
