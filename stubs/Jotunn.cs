// Plain stand-in for Jotunn, written from what PlsCollapse calls; no copy of the real one. The
// attributes only carry their values: syncing admin-only settings between machines is the network's
// part and is not rebuilt. CommandManager keeps the commands added, so a console can find one by Name.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    public enum AdminOnlyStrictness
    {
        Always
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) => EnforceAdminOnly = strictness;

        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public int Order;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd) => CustomCommands.Add(cmd);
    }
}
