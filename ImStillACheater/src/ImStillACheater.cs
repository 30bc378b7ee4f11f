using BepInEx;
using BepInEx.Configuration;

using HarmonyLib;

using System.Reflection;

namespace ImStillACheater
{
    // Lets BepInEx know that this declares a plugin for itself. The "Guid" is considered the unique modifier, so keep that unique!
    [BepInPlugin(Guid, Name, Version)]
    public class ImStillACheater : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the Guid, so changing it orphans players'
        /// saved command and falls back to the default.
        /// </summary>
        private const string Guid = "Welrelin.bepinex.plugins.ImStillACheater";
        private const string Name = "ImStillACheater";
        /// <summary>
        /// BepInEx parses this as a version, so keep it in dotted numeric form.
        /// </summary>
        private const string Version = "1.0.0.0";

        // The command used when the player hasn't configured one.
        private const string DefaultCheaterCommand = "imacheater";

        // The actual config that will get the player's cheat command.
        public static ConfigEntry<string> CheaterCommandConfig { get; private set; }

        // Runs when Valheim starts. Sets everything up.
        void Awake()
        {
            // Setting up the configuration for the Mod Manager.
            InitializeConfig();

            // Apply all the patches in this mod.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
        }

        // Maps config variables to the Config page in the Mod Manager.
        // No file management needed, as BepInEx handles that automatically.
        private void InitializeConfig()
        {
            // A configuration entry with the given name and category, and sets the default value.
            CheaterCommandConfig = Config.Bind<string>(
                "General", "Cheater Command", DefaultCheaterCommand, 
                "Sets what the command is for enabling cheat mode."
            );
        }
    }
}
