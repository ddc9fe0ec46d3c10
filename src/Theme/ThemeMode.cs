/*
 * Theme choice: follow the system setting, or force light or dark.
 */
namespace RalveMex.Theme;

public enum ThemeMode { System, Light, Dark }
