namespace Quarador.Town
{
    /// <summary>Names of the key-binding actions that more than one place refers to, and the title of the quick toggle.</summary>
    public static class TownKeyBindings
    {
        public const string Interact = "interact", Party = "party", Inspect = "inspect", TogglePanel = "close_panel",
            QuickToggle = "quick_toggle", Quests = "journal", Joystick = "joystick", QuickLabel = "Quick toggle";
    }
}
