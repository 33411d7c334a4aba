namespace Quarador.Town
{
    /// <summary>Names of the key-binding actions that more than one place refers to, and the title of the quick toggle.</summary>
    public static class TownKeyBindings
    {
        public const string Interact = "interact", Party = "party", QuickToggle = "quick_toggle", Quests = "journal", QuickLabel = "Quick toggle";
    }
}
