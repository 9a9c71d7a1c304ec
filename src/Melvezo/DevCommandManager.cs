/*
 * Finds methods marked with DevCommandAttribute on an object through reflection and binds each to
 * that object as a typed delegate. These are kept in a list searched by name, so command lines,
 * key presses or direct calls can run them. RegisterMethods builds per-type metadata once and
 * caches it. Register may bind a key through InputModule and announces public commands with
 * CommandAdded. Execute splits a line into tokens and finds the command by its first token. It
 * parses the rest into bool, int, float or string arguments and invokes the delegate, starting
 * IEnumerator results as chores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Melvezo
{
    /// <summary>
    /// Marks a method that can be invoked as a text command through DevCommandManager.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [JetBrains.Annotations.MeansImplicitUse(JetBrains.Annotations.ImplicitUseKindFlags.Access)]
    public class DevCommandAttribute : Attribute
    {
        /// <summary>
        /// When false the command is still registered and can be run by name, but
        /// DispatchCommandAdded and DispatchCommandRemoved skip it, so no message announces it.
        /// </summary>
        public bool Public = true;

        /// <summary>
        /// A null group is stored as an empty string in CommandInfo.Group by CreateClassInfo.
        /// </summary>
        public DevCommandAttribute(string group = null)
        {
            this.Group = group;
        }

        public string Group
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Keyboard binding for the method with DevCommandAttribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [JetBrains.Annotations.MeansImplicitUse(JetBrains.Annotations.ImplicitUseKindFlags.Access)]
    public class KeyBindAttribute : Attribute
    {
        /// <summary>
        /// Leaves Key at its default, KeyCode.None, which Register treats as having no key binding.
        /// </summary>
        public KeyBindAttribute()
        {
        }

        public KeyBindAttribute(UnityEngine.KeyCode key)
        {
            this.Key = key;
        }

        public UnityEngine.KeyCode Key
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Click binding name for the method with DevCommandAttribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [JetBrains.Annotations.MeansImplicitUse(JetBrains.Annotations.ImplicitUseKindFlags.Access)]
    public class ClickBindAttribute : Attribute
    {
        /// <summary>
        /// CreateClassInfo copies this name into CommandInfo.ClickName.
        /// </summary>
        public ClickBindAttribute(string name)
        {
            this.Name = name;
        }

        public string Name
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Registry for methods that has DevCommandAttribute. The method name without "Dev_" or "Command_" prefix is used as command name
    /// </summary>
    public class DevCommandManager
    {
        #region Enums and classes
        /// <summary>
        /// Sent by DispatchCommandAdded for each public command. Its argument lists are the same
        /// list objects held by the command's CommandInfo, not copies.
        /// </summary>
        [Serializable]
        public class CommandAdded : MessageBase
        {
            public string CommandName;
            public string Group;
            public List<Type> ArgumentTypes = new List<Type>();
            public List<string> ArgumentNames = new List<string>();
        }

        [Serializable]
        public class CommandRemoved : MessageBase
        {
            public string CommandName;
        }

        [Serializable]
        public class RefreshCall : MessageBase
        {
        }

        [Serializable]
        public class ExecuteCommandLineCall : MessageBase
        {
            public string CommandLine;
        }

        /// <summary>
        /// Carries a whole file's bytes together with a category and a bare file name; the
        /// screenshot transfer chore in BuiltInDevCommandModule fills it.
        /// </summary>
        [Serializable]
        public class SaveFileCall : MessageBase
        {
            public string Category;
            public string Filename;
            public byte[] Data;
        }

        /// <summary>
        /// Per-method metadata built once per type by CreateClassInfo and shared by every Command
        /// created from objects of that type.
        /// </summary>
        public class CommandInfo
        {
            public MethodInfo MethodInfo;
            public DevCommandAttribute Attribute;
            public string Name;
            public string Group;
            /// <summary>
            /// The Action or Func type built by GetDelegateType, used to create the bound delegate.
            /// For example, Func&lt;int, IEnumerator&gt; for a method taking an int and returning
            /// IEnumerator.
            /// </summary>
            public Type MethodType;
            /// <summary>
            /// True only when the return type is exactly the non-generic IEnumerator; the object[]
            /// Invoke then hands the result to Chore.Execute.
            /// </summary>
            public bool IsChore;
            public KeyBindAttribute KeyBindAttribute;
            /// <summary>
            /// KeyCode.None when the method has no KeyBindAttribute.
            /// </summary>
            public UnityEngine.KeyCode Key;
            public ClickBindAttribute ClickBindAttribute;
            public string ClickName;
            /// <summary>
            /// Parallel lists in parameter order; ArgumentNames holds the parameter names with
            /// their first character upper-cased.
            /// </summary>
            public List<Type> ArgumentTypes = new List<Type>();
            public List<string> ArgumentNames = new List<string>();

            /// <summary>
            /// It tells if the method is public
            /// </summary>
            public bool Public
            {
                get { return this.Attribute.Public; }
            }
        }

        /// <summary>
        /// Pairs a shared CommandInfo with a delegate bound to one particular object, or unbound
        /// for a static method.
        /// </summary>
        public class Command
        {
            public CommandInfo Info;
            public Delegate Method;
        }
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// keyHandler is created once here, so every RegisterHandler and UnregisterHandler call
        /// passes the same delegate instance.
        /// </summary>
        public DevCommandManager()
        {
            // Default is on
            this.CommandInsensitive = true;
            this.UseKeyBind = true;
            this.UseClickBind = true;

            // Cache
            this.keyHandler = this.KeyHandler;
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Make command regardless of its case. It's on on default
        /// </summary>
        public bool CommandInsensitive { get; set; }

        /// <summary>
        /// It will not bind anything. It's on on default
        /// </summary>
        public bool UseKeyBind { get; set; }

        /// <summary>
        /// It will not bind anything. It's on on default
        /// </summary>
        public bool UseClickBind { get; set; }
        #endregion

        #region Member variables
        /// <summary>
        /// Space and tab only. With RemoveEmptyEntries in Execute, a run of them counts as one
        /// separator, so "  Speed\t 2" yields Speed and 2.
        /// </summary>
        private static readonly char[] SEPARATORS = new char[] { ' ', '\t' };
        private Action<InputModule.KeyDowned> keyHandler;
        /// <summary>
        /// Kept in registration order. FindCommand returns the first name match, and KeyHandler
        /// walks the list in this order.
        /// </summary>
        public List<Command> Commands = new List<Command>();
        /// <summary>
        /// Keyed by runtime type, so reflection over a type happens only once; RegisterMethods
        /// fills it and Cleanup empties it.
        /// </summary>
        private Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();
        /// <summary>
        /// One message instance per kind is reused for every dispatch, so its fields always hold
        /// the most recently dispatched command.
        /// </summary>
        private CommandAdded addedMsg = new CommandAdded();
        private CommandRemoved removedMsg = new CommandRemoved();
        #endregion

        #region System functions (Executed from GameSystem)
        /// <summary>
        /// Initialize DevCommandManager.
        /// </summary>
        public void Initialize()
        {
            // Register handlers before loading module
            GameSystem.Dispatcher.RegisterMethods(this);
        }

        /// <summary>
        /// Cleanup all managed commands and register callbacks
        /// </summary>
        public void Cleanup()
        {
            // UnregisterHandlers
            GameSystem.Dispatcher.UnregisterMethods(this);

            // Clear commands anyway
            this.Commands.Clear();
            // Clearing the lists directly bypasses Unregister, so no CommandRemoved messages are
            // dispatched and no key handlers are unregistered here.
            this.classInfoes.Clear();
        }
        #endregion

        #region Exported functions
        /// <summary>
        /// Execute text command
        /// </summary>
        public bool Execute(string commandline)
        {
            // Split tokens
            var tokens = commandline.Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

            // Need at least one token (command name)
            if (tokens.Length < 1)
            {
                // An empty or whitespace-only line yields no tokens and is rejected here.
                return false;
            }

            // Search command
            var command = this.FindCommand(tokens[0]);
            if (command == null)
            {
                UnityEngine.Debug.Log("DevCommandManager.Execute(): No Such Command: " + tokens[0]);
                return false;
            }

            // Invoke
            this.Invoke(command, tokens);
            // True is returned once the command is found, even if the argument count or parsing
            // checks reject the input or the call throws, because the string[] Invoke returns
            // nothing.
            return true;
        }

        /// <summary>
        /// Skips tokenizing and parsing: args go straight to DynamicInvoke, so their count and
        /// types must already match the method. A mismatch throws inside Invoke, is logged, and
        /// yields false.
        /// </summary>
        public bool Execute(Command command, object[] args)
        {
            return this.Invoke(command, args);
        }

        /// <summary>
        /// Register Devcommand methods of the object as commands. They will be found from input text verification
        /// </summary>
        public void RegisterMethods(object obj)
        {
            // Find ClassInfo or create
            var type = obj.GetType();
            // Metadata is reused for every object of the same type, but each object still gets
            // delegates bound to itself.
            var classInfo = this.classInfoes.GetOrDefault(type) ?? this.CreateClassInfo(type);

            // Register commands from ClassInfo
            for (int i = 0; i < classInfo.Commands.Count; ++i)
            {
                // Find CommandInfo
                var commandInfo = classInfo.Commands[i];
                // Names stay unique in Commands. A later method whose name matches an existing
                // command, ignoring case by default, is skipped, and the first registration is
                // kept.
                if (this.FindCommand(commandInfo.Name) != null)
                {
                    UnityEngine.Debug.Log("DevCommandManager.RegisterMethods(): Command Name Duplicated: " + commandInfo.Name);
                    continue;
                }

                // Create command and registration
                var command = new Command();
                command.Info = commandInfo;
                // Static methods get an unbound delegate and instance methods are bound to obj.
                // With throwOnBindFailure false, CreateDelegate returns null instead of throwing
                // when the method cannot bind to MethodType.
                command.Method = commandInfo.MethodInfo.IsStatic ? Delegate.CreateDelegate(commandInfo.MethodType, commandInfo.MethodInfo, false) : Delegate.CreateDelegate(commandInfo.MethodType, obj, commandInfo.MethodInfo, false);
                if (command.Method == null)
                {
                    UnityEngine.Debug.LogError("DevCommandManager.RegisterMethods(): Failed to create delegate: " + commandInfo.MethodInfo.DumpString());
                    continue;
                }
                this.Register(command);
            }
        }

        /// <summary>
        /// Unregister Devcommand methods
        /// </summary>
        public void UnregisterMethods(object obj)
        {
            // Find ClassInfo or create
            var type = obj.GetType();
            // No ClassInfo is built here, so a type never passed to RegisterMethods only logs an
            // error.
            var classInfo = this.classInfoes.GetOrDefault(type);
            if (classInfo == null)
            {
                UnityEngine.Debug.LogError("DevCommandManager.UnregisterMethods(): Type never registered: " + type);
                return;
            }

            // Unregister commands from ClassInfo
            for (int i = 0; i < classInfo.Commands.Count; ++i)
            {
                var commandInfo = classInfo.Commands[i];
                // Lookup is by name alone, not by owning object. This removes whichever registered
                // command has that name, even one registered from another object of the same type.
                var command = this.FindCommand(commandInfo.Name);
                if (command == null)
                {
                    UnityEngine.Debug.Log("DevCommandManager.UnregisterMethods(): Can't find the command: " + commandInfo.Name);
                    continue;
                }

                // Delete
                this.Unregister(command);
            }
        }
        #endregion

        #region Message handlers
        /// <summary>
        /// Runs a command line that arrives as a message; the bool result of Execute is discarded.
        /// </summary>
        [Handler]
        private void Handler_ExecuteCommandLine(ExecuteCommandLineCall msg)
        {
            this.Execute(msg.CommandLine);
        }

        /// <summary>
        /// Re-announces every registered command so a listener can rebuild its list, though
        /// DispatchCommandAdded still drops non-public ones.
        /// </summary>
        [Handler]
        private void Handler_RefreshRequest(RefreshCall msg)
        {
            for (int i = 0; i < this.Commands.Count; ++i)
            {
                // Log for information
                this.DispatchCommandAdded(this.Commands[i]);
            }
        }
        #endregion

        #region Inputs
        /// <summary>
        /// Every command whose Key equals the message filter runs, in registration order. The null
        /// token array means zero arguments, which Register required before binding a key.
        /// </summary>
        private void KeyHandler(InputModule.KeyDowned msg)
        {
            for (int i = 0; i < this.Commands.Count; ++i)
            {
                var command = this.Commands[i];
                if (msg.Filter.Equals(command.Info.Key))
                {
                    // The cast selects the string[] overload of Invoke, so the argument count
                    // check runs and a null array counts as zero arguments.
                    this.Invoke(command, (string[])null);
                }
            }
        }
        #endregion

        #region Internal
        private Command FindCommand(string commandName)
        {
            for (int i = 0; i < this.Commands.Count; ++i)
            {
                var command = this.Commands[i];
                // Uses invariant-culture comparison that ignores case while CommandInsensitive is
                // true, so "speed" matches a command named Speed by default.
                if (string.Compare(command.Info.Name, commandName, this.CommandInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture) == 0)
                {
                    return command;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans public and non-public, instance and static methods and builds a CommandInfo for
        /// each one that carries DevCommandAttribute. Methods with a parameter other than bool,
        /// int, float or string are skipped, as are those with more than four parameters. The
        /// result is cached even when it holds no commands.
        /// </summary>
        private ClassInfo CreateClassInfo(Type type)
        {
            var classInfo = new ClassInfo();
            classInfo.Type = type;

            // Enumerate public and non-public, instance and static methods
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                // Check if DevCommand attribute presents
                var attribute = method.GetAttribute<DevCommandAttribute>(false);
                if (attribute == null)
                {
                    continue;
                }

                // Check parameter types
                var parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; ++i)
                {
                    var paramType = parameters[i].ParameterType;
                    if (paramType != typeof(bool) && paramType != typeof(int) && paramType != typeof(float) && paramType != typeof(string))
                    {
                        UnityEngine.Debug.LogError("DevCommandManager.CreateClassInfo(): Invalid Parameter Type: " + method.DumpString());
                        // Setting parameters to null marks the method as rejected for the check
                        // that follows the loop.
                        parameters = null;
                        break;
                    }
                }

                // Invalid command
                if (parameters == null)
                {
                    continue;
                }

                // Create commnad info
                var info = new CommandInfo();
                info.MethodInfo = method;
                info.Attribute = attribute;
                // This adjusted name is what FindCommand matches against, both for text lookup and
                // for duplicate checks.
                info.Name = this.AdjustCommandName(method.Name);
                info.Group = attribute.Group ?? string.Empty;
                info.MethodType = this.GetDelegateType(method);
                // GetDelegateType returns null for more than four parameters, and such methods are
                // dropped here.
                if (info.MethodType == null)
                {
                    continue;
                }
                info.IsChore = method.ReturnType == typeof(IEnumerator);

                // Create parameter metas
                for (int i = 0; i < parameters.Length; ++i)
                {
                    // Provide information for text field for text command parameters input
                    var parameter = parameters[i];
                    info.ArgumentTypes.Add(parameter.ParameterType);
                    // For example, a parameter named count becomes Count. These names only
                    // describe the arguments; tokens bind to parameters by position.
                    info.ArgumentNames.Add(this.MakeFirstCharUpper(parameter.Name));
                }

                // Key bind
                info.KeyBindAttribute = method.GetAttribute<KeyBindAttribute>(false);
                info.Key = info.KeyBindAttribute != null ? info.KeyBindAttribute.Key : UnityEngine.KeyCode.None;

                // Click bind
                info.ClickBindAttribute = method.GetAttribute<ClickBindAttribute>(false);
                if (info.ClickBindAttribute != null)
                {
                    info.ClickName = info.ClickBindAttribute.Name;
                }

                // Register
                classInfo.Commands.Add(info);
            }

            // Cache
            this.classInfoes.Add(classInfo.Type, classInfo);

            // Return
            return classInfo;
        }

        /// <summary>
        /// Register command and dispatch CommandAdd message
        /// </summary>
        private void Register(Command command)
        {
            // Bind only when it is binadable
            if (command.Info.Key != UnityEngine.KeyCode.None)
            {
                // Check if it has no parameters
                if (command.Info.ArgumentTypes.Count > 0)
                {
                    // A key press supplies no arguments, so a command with parameters gets no key
                    // binding but can still be run by text.
                    UnityEngine.Debug.LogWarning("DevCommandManager.Register(): Can't bind key for command that requires parameters: " + command.Info.MethodInfo.DumpString());
                }
                else
                {
                    // Without an InputModule the key binding is skipped silently, while the
                    // command is still added below.
                    var input = GameSystem.FindModule<InputModule>();
                    if (input != null)
                    {
                        input.RegisterKey(command.Info.Key);
                        // The shared keyHandler is registered with the key as its filter;
                        // KeyHandler then compares that filter against each command's Key.
                        GameSystem.Dispatcher.RegisterHandler<InputModule.KeyDowned>(this.keyHandler, command.Info.Key);
                    }
                }
            }

            // Register
            this.Commands.Add(command);

            // Log for information
            this.DispatchCommandAdded(command);
        }

        /// <summary>
        /// Dispatch CommandAdded message
        /// </summary>
        private void DispatchCommandAdded(Command command)
        {
            // Non-public commands stay executable but are never announced.
            if (!command.Info.Public)
            {
                return;
            }

            // Dispatch Message
            this.addedMsg.CommandName = command.Info.Name;
            this.addedMsg.Group = command.Info.Group;
            // The CommandInfo lists themselves go into the message, not copies of them.
            this.addedMsg.ArgumentTypes = command.Info.ArgumentTypes;
            this.addedMsg.ArgumentNames = command.Info.ArgumentNames;
            GameSystem.Dispatch(this.addedMsg);
        }

        /// <summary>
        /// Get Delegate of given method
        /// </summary>
        private Type GetDelegateType(MethodInfo method)
        {
            // Get parameter types for generic type
            var paramInfoes = method.GetParameters();

            // Check the number of parameters
            if (paramInfoes.Length > 4)
            {
                // Action and Func are used here for at most four arguments, so a method with more
                // is rejected by returning null.
                UnityEngine.Debug.LogError("DevCommandManager.GetDelegateType(): Support up to 4 Parameters: " + method.Name);
                return default(Type);
            }

            // Create Action or Func type
            var returnType = method.ReturnType;
            // One slot per parameter plus one for a non-void return type, which goes last as Func
            // expects. For example, IEnumerator Foo(int a, float b) gives int, float, IEnumerator
            // and so Func<int, float, IEnumerator>.
            var typeArgs = new Type[paramInfoes.Length + (returnType != typeof(void) ? 1 : 0)];
            for (int i = 0; i < paramInfoes.Length; ++i)
            {
                typeArgs[i] = paramInfoes[i].ParameterType;
            }

            Type openedType = null;
            if (returnType != typeof(void))
            {
                typeArgs[typeArgs.Length - 1] = returnType;
                switch (paramInfoes.Length)
                {
                    case 0: openedType = typeof(Func<>); break;
                    case 1: openedType = typeof(Func<,>); break;
                    case 2: openedType = typeof(Func<,,>); break;
                    case 3: openedType = typeof(Func<,,,>); break;
                    case 4: openedType = typeof(Func<,,,,>); break;
                }
            }
            else
            {
                switch (paramInfoes.Length)
                {
                    // The non-generic Action cannot go through MakeGenericType, so the void case
                    // with no parameters returns directly.
                    case 0: return typeof(Action);
                    case 1: openedType = typeof(Action<>); break;
                    case 2: openedType = typeof(Action<,>); break;
                    case 3: openedType = typeof(Action<,,>); break;
                    case 4: openedType = typeof(Action<,,,>); break;
                }
            }

            return openedType.MakeGenericType(typeArgs);
        }

        /// <summary>
        /// Unregister command and dispatch CommandRemoved message
        /// </summary>
        private void Unregister(Command command)
        {
            // Unbind only when it is binadable
            if (command.Info.Key != UnityEngine.KeyCode.None && command.Info.ArgumentTypes.Count == 0)
            {
                // Mirrors the conditions under which Register bound a key handler and removes that
                // handler from the dispatcher.
                var input = GameSystem.FindModule<InputModule>();
                if (input != null)
                {
                    GameSystem.Dispatcher.UnregisterHandler<InputModule.KeyDowned>(this.keyHandler, command.Info.Key);
                }
            }

            // Unregister
            this.Commands.Remove(command);

            // Log for information
            this.DispatchCommandRemoved(command);
        }

        /// <summary>
        /// Dispatch CommandRemoved message
        /// </summary>
        private void DispatchCommandRemoved(Command command)
        {
            // Non-public commands were never announced, so their removal is not announced either.
            if (!command.Info.Public)
            {
                return;
            }

            // Dispatch Message
            this.removedMsg.CommandName = command.Info.Name;
            GameSystem.Dispatch(this.removedMsg);
        }

        /// <summary>
        /// Invoke command methods by token list, coverted from textual commandline
        /// </summary>
        private void Invoke(Command command, string[] tokens)
        {
            // Parameter requirement
            var paramCount = command.Info.ArgumentTypes.Count;
            // A null token array, as sent by key presses, counts as zero arguments; otherwise the
            // first token is the command name. For example, "Speed 2.5" gives argCount 1.
            var argCount = tokens == null ? 0 : tokens.Length - 1;
            if (paramCount != argCount)
            {
                UnityEngine.Debug.Log(string.Format("Command({0}) requires {1} parameters but \"{2}\" passed", command.Info.Name, paramCount, argCount));
                return;
            }

            // Convert parameter to object
            var args = new object[paramCount];
            for (int i = 0; i < args.Length; ++i)
            {
                // Tokens bind to parameters by position, offset by one to skip the command name.
                var token = tokens[i + 1];
                var type = command.Info.ArgumentTypes[i];
                if (type == typeof(bool))
                {
                    bool result;
                    // bool.TryParse accepts only true or false, ignoring case, so 1 or yes are
                    // rejected.
                    if (!bool.TryParse(token, out result))
                    {
                        UnityEngine.Debug.Log(string.Format("Command({0}) requires Bool parameter({1}) but \"{2}\" passed", command.Info.Name, i + 1, token));
                        return;
                    }

                    args[i] = result;
                }
                else if (type == typeof(int))
                {
                    int result;
                    if (!int.TryParse(token, out result))
                    {
                        UnityEngine.Debug.Log(string.Format("Command({0}) requires Int parameter({1}) but \"{2}\" passed", command.Info.Name, i + 1, token));
                        return;
                    }

                    args[i] = result;
                }
                else if (type == typeof(float))
                {
                    float result;
                    // int.TryParse and float.TryParse use the current culture, so the accepted
                    // float decimal separator depends on it.
                    if (!float.TryParse(token, out result))
                    {
                        UnityEngine.Debug.Log(string.Format("Command({0}) requires Float parameter({1}) but \"{2}\" passed", command.Info.Name, i + 1, token));
                        return;
                    }

                    args[i] = result;
                }
                else if (type == typeof(string))
                {
                    args[i] = token;
                }
                else
                {
                    UnityEngine.Debug.LogError("DevCommandManager.Invoke(): Unknown Paramter Type. Can't reach here");
                    return;
                }
            }

            // Execute
            this.Invoke(command, args);
        }

        private bool Invoke(Command command, object[] args)
        {
            // DynamicInvoke wraps an exception thrown by the command in TargetInvocationException.
            // Whatever is caught is logged, and false is returned.
            try
            {
                // A chore command returns an IEnumerator, which is passed to Chore.Execute so it
                // runs as a chore.
                if (command.Info.IsChore)
                {
                    var result = command.Method.DynamicInvoke(args);
                    Chore.Execute(result as IEnumerator);
                }
                else
                {
                    command.Method.DynamicInvoke(args);
                }

                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }

            return false;
        }

        private string MakeFirstCharUpper(string name)
        {
            // An empty name is returned unchanged; otherwise only the first character is
            // upper-cased using the current culture.
            if (name.Length > 0)
            {
                return char.ToUpper(name[0]) + name.Substring(1);
            }

            return name;
        }

        /// <summary>
        /// Both prefixes are tried in turn on the method name. The result becomes CommandInfo.Name,
        /// which is used for lookup and duplicate checks.
        /// </summary>
        private string AdjustCommandName(string rawName)
        {
            // Remove prefix
            rawName = rawName.RemovePrefix("Dev_");
            rawName = rawName.RemovePrefix("Command_");

            // Just leave its name
            return rawName;
        }
        #endregion

        #region Internals
        /// <summary>
        /// Per-type cache entry holding the valid command methods found by CreateClassInfo, reused
        /// by RegisterMethods and UnregisterMethods.
        /// </summary>
        private class ClassInfo
        {
            public Type Type;
            public List<CommandInfo> Commands = new List<CommandInfo>();
        }
        #endregion
    }
}
