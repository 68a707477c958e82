// Stands in for the Rhino program's SDK (commands and plug-ins), written for this project.
// Only the members the plug-in calls, plus the registry the stand-in host fills.
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        Hidden = 1,
        ScriptRunner = 2,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { }
    }

    public abstract class Command
    {
        private static readonly List<Command> s_commands = new List<Command>();

        protected Command() { }

        public abstract string EnglishName { get; }

        /// <summary>The class's Guid (its [Guid] attribute, or one derived from its name: Mono gives such a class Guid.Empty).</summary>
        internal Guid Id
        {
            get
            {
                if (GetType().GUID != Guid.Empty) return GetType().GUID;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetType().FullName)));
            }
        }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        /// <summary>Adds a command to the table; a second command with the same English name is refused.</summary>
        internal static bool Register(Command c)
        {
            if (c == null || string.IsNullOrEmpty(c.EnglishName) || Find(c.EnglishName) != null) return false;
            s_commands.Add(c);
            return true;
        }

        /// <summary>The registered command with this English name (any case), or null.</summary>
        internal static Command Find(string name)
        {
            foreach (var c in s_commands)
                if (string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public static bool IsCommand(string name) => Find(name) != null;

        public static Guid LookupCommandId(string name, bool searchForEnglishName)
        {
            var c = Find(name);
            return c == null ? Guid.Empty : c.Id;
        }

        public static string[] GetCommandNames(bool english, bool loaded)
        {
            var names = new string[s_commands.Count];
            for (int i = 0; i < names.Length; i++) names[i] = s_commands[i].EnglishName;
            return names;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
    }

    public abstract class PlugIn
    {
        protected PlugIn() { }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}
