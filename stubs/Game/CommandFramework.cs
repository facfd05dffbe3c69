// Stand-in for VampireCommandFramework: command attributes, the command context, registration of
// an assembly's commands, and the dispatch of ".group command args" with int and string arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace VampireCommandFramework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandGroupAttribute : Attribute
    {
        /// <summary>
        /// The short hand is dropped, so a group answers only to its full name; in
        /// VampireCommandFramework the short hand matches too.
        /// </summary>
        public CommandGroupAttribute(string name, string shortHand = null) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        /// <summary>
        /// The short hand and description are ignored; in VampireCommandFramework a command also
        /// answers to its short hand.
        /// </summary>
        public CommandAttribute(string name, string shortHand = null, string usage = null, string description = null)
        {
            Name = name;
            Usage = usage;
        }
        public string Name { get; }
        public string Usage { get; }
    }

    public class VChatEvent
    {
        public User User { get; internal set; }
        public Entity SenderCharacterEntity { get; internal set; }
    }

    public class ChatCommandContext
    {
        private readonly EntityManager _em;

        public ChatCommandContext(EntityManager em, User user, Entity characterEntity)
        {
            _em = em;
            Event = new VChatEvent { User = user, SenderCharacterEntity = characterEntity };
        }

        public VChatEvent Event { get; }

        public void Reply(string text)
        {
            var message = new FixedString512Bytes(text);
            ServerChatUtils.SendSystemMessageToClient(_em, Event.User, ref message);
        }
    }

    public static class CommandRegistry
    {
        private static readonly List<(string Group, CommandAttribute Command, MethodInfo Method)> Commands = new();

        /// <summary>Registers every command of the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAll()
        {
            foreach (var type in Assembly.GetCallingAssembly().GetTypes())
            {
                string group = type.GetCustomAttribute<CommandGroupAttribute>()?.Name;
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var command = method.GetCustomAttribute<CommandAttribute>();
                    if (command != null) Commands.Add((group, command, method));
                }
            }
        }

        /// <summary>Runs the command the text names; unknown commands and bad arguments are answered in chat.</summary>
        public static void Handle(ChatCommandContext ctx, string text)
        {
            string[] words = text.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var found = Commands.FirstOrDefault(c => c.Group == null
                ? words.Length > 0 && Is(words[0], c.Command.Name)
                : words.Length > 1 && Is(words[0], c.Group) && Is(words[1], c.Command.Name));
            if (found.Method == null)
            {
                ctx.Reply("Command not found: " + text);
                return;
            }

            string[] args = words.Skip(found.Group == null ? 1 : 2).ToArray();
            ParameterInfo[] parameters = found.Method.GetParameters().Skip(1).ToArray();
            var values = new List<object> { ctx };
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (i >= args.Length && p.HasDefaultValue) values.Add(p.DefaultValue);
                else if (i < args.Length && p.ParameterType == typeof(string)) values.Add(args[i]);
                else if (i < args.Length && p.ParameterType == typeof(int) && int.TryParse(args[i], out int number)) values.Add(number);
                else break;
            }
            if (values.Count != parameters.Length + 1 || args.Length > parameters.Length)
            {
                string usage = found.Command.Usage ?? string.Join(" ", parameters.Select(p => p.HasDefaultValue ? $"[{p.Name}]" : $"<{p.Name}>"));
                ctx.Reply($"Usage: .{(found.Group == null ? "" : found.Group + " ")}{found.Command.Name} {usage}");
                return;
            }
            try
            {
                found.Method.Invoke(null, values.ToArray());
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :       VCF] " + ex.InnerException);
                ctx.Reply("An error occurred while running the command.");
            }
        }

        private static bool Is(string word, string name) => word.Equals(name, StringComparison.OrdinalIgnoreCase);
    }
}
