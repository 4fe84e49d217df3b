/*
 * Stand-in for Jotunn, the modding library whose SynchronizationManager hands the server's values
 * of admin-only settings to every client. No network: the host hands the server's values over.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    // The tag that marks a setting as the server's to decide.
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigEntryBaseExtensions
    {
        public static bool IsAdminOnly(this ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly == true);
    }
}

namespace Jotunn.Managers
{
    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The server's value of one setting arrives: an admin-only entry takes it, then the event
        // is raised. Entries that are not admin-only keep the local value.
        public static void Synchronize(ConfigFile config, string section, string key, string value)
        {
            ConfigEntryBase entry = config[section, key];
            if (entry == null || !entry.IsAdminOnly())
            {
                return;
            }
            entry.Assign(entry.Parse(value));
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        ClientMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion)
        {
        }
    }
}
