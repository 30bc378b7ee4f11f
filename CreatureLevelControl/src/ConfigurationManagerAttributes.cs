using System;
using BepInEx.Configuration;

namespace CreatureLevelControl;

/// <summary>
/// Read by a configuration manager from a setting's tags: how and where the setting is shown.
/// </summary>
public class ConfigurationManagerAttributes
{
	public int? Order;
	public string? Category;
	public string? DispName;
	public string? Description;
	public bool? HideSettingName;
	public bool? HideDefaultButton;
	public bool? Browsable;
	public Action<ConfigEntryBase>? CustomDrawer;
}
