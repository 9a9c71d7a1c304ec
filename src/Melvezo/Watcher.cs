/*
 * Collects developer-editable fields and report-only values into named groups and keeps listeners
 * in sync through dispatched messages. Variables come from static classes marked with
 * DevVariableGroupAttribute or from single instance fields passed to Register, and each
 * registration rebroadcasts the full variable list. EditVariable, TouchVariable and incoming
 * command messages write through a variable's reference and dispatch a typed change message with
 * its full name. Initialize must run for the Handler methods to receive list and command messages.
 * Update sends pending edit notices and, when EnableReporting is set, the report variables that
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
	public class Watcher
	{
		/// <summary>
		/// A group has its own lists, while the same variables are also held in Watcher's flat
		/// lists used for lookup and reporting.
		/// </summary>
		public class Group
		{
			public string Name;
			public List<DevVariable> DevVariables;
			public List<ReportVariable> ReportVariables;

		}

		public class ListCall : MessageBase
		{
		}

		[Serializable]
		public class VariablesListed : MessageBase
		{
			public List<string> VarList;
		}

		[Serializable]
		public class VariableEdited : MessageBase
		{
			public string SerializedVariable;
		}

		[Serializable]
		public class ExecuteCommandLine : MessageBase
		{
			public string Command;
		}

		[Serializable]
		public class Reporting : MessageBase
		{
			public int FrameNumber;
			public List<ReportVariable.Serialized> Variables;
		}

		public class IntChanged : MessageBase
		{
			public int Value;
		}

		public class FloatChanged : MessageBase
		{
			public float Value;
		}

		public class BoolChanged : MessageBase
		{
			public bool Value;
		}

		public class StringChanged : MessageBase
		{
			public string Value;
		}

		public class EnumChanged : MessageBase
		{
			public object Value;
		}


		/// <summary>
		/// Each message object is created once and reused for every dispatch, so the next send
		/// overwrites its contents.
		/// </summary>
		private VariablesListed listedMsg = new VariablesListed();
		private Reporting reportingMsg = new Reporting();
		private VariableEdited variableEditedMsg = new VariableEdited();
		private BoolChanged boolChangedMsg = new BoolChanged();
		private IntChanged intChangedMsg = new IntChanged();
		private FloatChanged floatChangedMsg = new FloatChanged();
		private StringChanged stringChangedMsg = new StringChanged();
		private EnumChanged enumChangedMsg = new EnumChanged();

		public bool EnableReporting;


		/// <summary>
		/// Every variable is added both to its group and to these flat lists. FindVariable by full
		/// name and Report walk the flat lists.
		/// </summary>
		public List<Group> Groups = new List<Group>();
		public List<DevVariable> DevVariables = new List<DevVariable>();
		public List<ReportVariable> ReportVariables = new List<ReportVariable>();

		/// <summary>
		/// Stripped from static class names to form group names, e.g. DevVar_Player becomes group
		/// Player.
		/// </summary>
		private const string COMMON_PREFIX = "DevVar_";

		public Watcher()
		{
			listedMsg.VarList = new List<string>();
			reportingMsg.Variables = new List<ReportVariable.Serialized>();
		}

		/// <summary>
		/// Registers the [Handler] methods below with the dispatcher; without this call, list and
		/// command messages are not received.
		/// </summary>
		public void Initialize()
		{
			GameSystem.Dispatcher.RegisterMethods( this, null );
		}

		/// <summary>
		/// Unregisters the handlers and drops all groups and variables. The registered fields
		/// themselves are left as they are.
		/// </summary>
		public void Cleanup()
		{
			GameSystem.Dispatcher.UnregisterMethods( this, null );

			Groups.Clear();
			DevVariables.Clear();
			ReportVariables.Clear();
		}

		public void RegisterDevVariableGroups()
		{
			var dict = GameSystem.AssemblyCatalog.AttributedTypes[ typeof( DevVariableGroupAttribute ) ];
			foreach( var elem in dict )
			{
				RegisterStaticClass( elem.Value );
			}
		}

		/// <summary>
		/// Returns false when the class is not static or a group with the same name already exists,
		/// so each static class registers once.
		/// </summary>
		public bool RegisterStaticClass( Type classType )
		{
			if( !IsStaticClass( classType ) )
			{
				Debug.LogError( "DevVariableManager.RegisterStaticClass(): Should be static class: " + classType.Name );
				return false;
			}

			var groupName = classType.Name.RemovePrefix( COMMON_PREFIX );
			var group = FindGroup( groupName );
			if( group != null )
			{
				Debug.LogError( "DevVariableManager.RegisterStaticClass(): Alreay Same Group Exist: " + groupName );
				return false;
			}

			group = CreateGroup( groupName );

			var flags = BindingFlags.Static | BindingFlags.Public;
			var fields = classType.GetFields( flags );
			foreach( var field in fields )
			{
				// Report types become report variables, and plain strings and other unsupported
				// types are logged and skipped. All remaining fields become dev variables with no
				// target object, since they are static.
				if( ReportVariable.IsReportableType( field ) )
				{
					var reportVar = new ReportVariable( field, group.Name );
					ReportVariables.Add( reportVar );
					group.ReportVariables.Add( reportVar );
				}
				else if( field.FieldType == typeof( string ) )
				{
					Debug.LogError( "DevVariableManager.RegisterStaticClass(): string type not supported: " + field.DumpString() );
				}
				else if( !VariableReferencer.IsSupportedType( field ) )
				{
					Debug.LogError( "DevVariableManager.RegisterStaticClass(): UnsupportedType: " + field.DumpString() );
				}
				else
				{
					var devVar = new DevVariable( null, field, group.Name, null );
					DevVariables.Add( devVar );
					group.DevVariables.Add( devVar );
				}
			}

			// The whole list is resent after each class, not once after all classes.
			ListVariables();
			return true;
		}

		/// <summary>
		/// Registers one instance field, public or not, into the named group, or into a group named
		/// after the object's type. The group is created if it does not exist yet.
		/// </summary>
		public bool Register( object obj, string fieldName, string groupName = null )
		{
			var type = obj.GetType();
			groupName = ( groupName.IsNullOrEmpty() ) ? type.Name : groupName;

			var group = FindGroup( groupName ) ?? CreateGroup( groupName );

			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var fieldInfo = type.GetField( fieldName, flags );
			if( fieldInfo == null )
			{
				Debug.LogError( "DevVariableManager.Register(): No such field: " + fieldName );
				return false;
			}
			if( fieldInfo.FieldType == typeof( string ) )
			{
				Debug.LogError( "DevVariableManager.Register(): string type not supported: " + fieldInfo.DumpString() );
				return false;
			}
			if( !VariableReferencer.IsSupportedType( fieldInfo ) )
			{
				Debug.LogError( "DevVariableManager.Register(): UnsupportedType: " + fieldInfo.DumpString() );
				return false;
			}

			// The object's hash code in hex tells the same field on different instances apart
			// within one group. For example, field speed with hash 0x2A3F becomes speed_2A3F, with
			// full name Enemy.speed_2A3F.
			var newName = string.Format( "{0}_{1:X}", fieldName, obj.GetHashCode() );
			var devVar = new DevVariable( obj, fieldInfo, group.Name, newName );

			DevVariables.Add( devVar );
			group.DevVariables.Add( devVar );

			ListVariables();
			return true;
		}

		/// <summary>
		/// Linear search that returns the first group with exactly this name, or null.
		/// </summary>
		public Group FindGroup( string name )
		{
			for( int i = 0; i < Groups.Count; i++ ) // NOTE: Don't replace written loop
			{
				if( Groups[ i ].Name == name ) return Groups[ i ];
			}

			return null;
		}

		/// <summary>
		/// Matches the short Name within a group, so the hash-suffixed names that Register produces
		/// must be passed in full.
		/// </summary>
		public DevVariable FindVariable( string groupName, string variableName )
		{
			var group = FindGroup( groupName );
			if( group != null )
			{
				for( int i = 0; i < group.DevVariables.Count; i++ ) // NOTE: Don't replace written loop
				{
					if( group.DevVariables[ i ].Name == variableName ) return group.DevVariables[ i ];
				}
			}

			return null;
		}

		/// <summary>
		/// Searches only dev variables by group-qualified name; report variables are never found
		/// here.
		/// </summary>
		public DevVariable FindVariable( string fullName )
		{
			for( int i = 0; i < DevVariables.Count; i++ ) // NOTE: Don't replace written loop
			{
				var var = DevVariables[ i ];
				if( var.FullName == fullName )
					return var;
			}

			return null;
		}

		/// <summary>
		/// Each EditVariable overload writes through the reference and marks the variable dirty, so
		/// the next Update sends its serialized form. It also dispatches the typed change message
		/// at once. Unknown names log an error and return false.
		/// </summary>
		public bool EditVariable( string fullName, bool value )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.EditVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Reference.BoolValue = value;
			var.Dirty = true;

			NotifyChanged( var );
			return true;
		}

		public bool EditVariable( string fullName, int value )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.EditVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Reference.IntValue = value;
			var.Dirty = true;

			NotifyChanged( var );
			return true;
		}

		public bool EditVariable( string fullName, float value )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.EditVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Reference.FloatValue = value;
			var.Dirty = true;

			NotifyChanged( var );
			return true;
		}

		public bool EditVariable( string fullName, string value )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.EditVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Reference.StringValue = value;
			var.Dirty = true;
			NotifyChanged( var );
			return true;
		}

		public bool EditVariable( string fullName, object enumValue )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.EditVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Reference.EnumValue = enumValue;
			var.Dirty = true;
			NotifyChanged( var );
			return true;
		}

		/// <summary>
		/// Resends notifications for a variable without changing its value.
		/// </summary>
		public bool TouchVariable( string fullName )
		{
			var var = FindVariable( fullName );
			if( var == null )
			{
				Debug.LogError( "Watcher.TouchVariable(): Can't find such variable: " + fullName );
				return false;
			}

			var.Dirty = true;
			NotifyChanged( var );
			return true;
		}

		/// <summary>
		/// Unlike TouchVariable, an unknown group returns false without logging anything.
		/// </summary>
		public bool TouchGroup( string groupName )
		{
			var group = FindGroup( groupName );
			if( group == null )
			{
				return false;
			}

			for( int i = 0; i < group.DevVariables.Count; i++ ) // NOTE: Don't replace written loop
			{
				var var = group.DevVariables[ i ];
				var.Dirty = true;
				NotifyChanged( var );
			}
			return true;
		}

		/// <summary>
		/// Edited dev variables are sent before report variables.
		/// </summary>
		public void Update()
		{
			NotifyEditedDevVariables();

			if( EnableReporting )
			{
				Report();
			}
		}

		/// <summary>
		/// Config keys are full variable names, and values are text parsed through StringValue.
		/// Loaded values are not marked dirty and raise no change message; the list broadcast at
		/// the end carries them instead.
		/// </summary>
		public void Load( ConfigAsset config )
		{
			for( int i = 0; i < config.KeyValues.Count; i++ ) // NOTE: Don't replace written loop
			{
				var keyValue = config.KeyValues[ i ];
				var var = FindVariable( keyValue.Key );
				if( var == null )
				{
					Debug.LogWarning( "DevVariableManager.Load(): No such variable: " + keyValue.Key );
					continue;
				}

				var.Reference.StringValue = keyValue.Value;
			}

			ListVariables();
		}


		[Handler]
		void Handler_RefreshCall( ListCall msg )
		{
			ListVariables();
		}

		private static readonly char[] SPACE_ARRAY = new[] { ' ' };

		[Handler]
		void Handler_CommandCall( ExecuteCommandLine msg )
		{
			// Expects exactly a name and a value separated by spaces, e.g. Player.speed 3.5. Empty
			// entries are dropped, so repeated spaces are accepted, but a value containing a space
			// gives three or more tokens and is rejected.
			var args = msg.Command.Split( SPACE_ARRAY, StringSplitOptions.RemoveEmptyEntries );
			if( args.Length != 2 )
			{
				Debug.LogError( "DevVariableManager.Handler_CommandCall(): Invalid Command: " + msg.Command );
				return;
			}

			var var = FindVariable( args[ 0 ] );
			if( var == null )
			{
				Debug.LogWarning( "DevVariableManager.Handler_CommandCall(): No such variable: " + args[ 0 ] );
				return;
			}

			// Unlike EditVariable, this does not set Dirty, so only the typed change message goes
			// out and Update sends no edited notice afterwards.
			var.Reference.StringValue = args[ 1 ];

			NotifyChanged( var );
		}


		private bool IsStaticClass( Type type )
		{
			// A C# static class is emitted as a type that is both sealed and abstract, and this
			// test relies on that.
			return type.IsSealed && type.IsAbstract;
		}

		private Group CreateGroup( string groupName )
		{
			var group = new Group();
			group.Name = groupName;
			group.DevVariables = new List<DevVariable>();
			group.ReportVariables = new List<ReportVariable>();
			Groups.Add( group );
			return group;
		}

		/// <summary>
		/// Refills the reused list with one serialized line per dev variable and dispatches it;
		/// report variables are not listed.
		/// </summary>
		private void ListVariables()
		{
			listedMsg.VarList.Clear();
			for( int i = 0; i < DevVariables.Count; i++ ) // NOTE: Don't replace written loop
			{
				var devVar = DevVariables[ i ];
				listedMsg.VarList.Add( devVar.Serialize() );
			}

			GameSystem.Dispatch( listedMsg, null );
		}

		/// <summary>
		/// Each dirty variable is sent in its own dispatch through the one reused message object,
		/// and its flag is then cleared.
		/// </summary>
		private void NotifyEditedDevVariables()
		{
			for( int i = 0; i < DevVariables.Count; i++ ) // NOTE: Don't replace written loop
			{
				var devVar = DevVariables[ i ];
				if( devVar.Dirty )
				{
					variableEditedMsg.SerializedVariable = devVar.Serialize();
					variableEditedMsg.Dispatch();
					devVar.Dirty = false;
				}
			}
		}

		private void Report()
		{
			// Records from the previous report are still held by the reused message, so they go
			// back to the pool before the list is refilled.
			var serializedVars = reportingMsg.Variables;

			// NOTE: Return to pool prev items;
			for( int i = 0; i < serializedVars.Count; i++ )
			{
				GameSystem.Pool.Despawn( serializedVars[ i ] );
			}
			serializedVars.Clear();

			// NOTE: Search all changed (dirty) variables.
			for( int i = 0; i < ReportVariables.Count; i++ )
			{
				var reportVar = ReportVariables[ i ];
				// SerializeTo clears the dirty flag, so only values changed since the last report
				// are sent. With three report variables and one change, the message holds one
				// record.
				if( !reportVar.Dirty ) continue;

				var serialized = GameSystem.Pool.Spawn<ReportVariable.Serialized>();
				reportVar.SerializeTo( serialized );
				serializedVars.Add( serialized );
			}

			reportingMsg.FrameNumber = Time.frameCount;
			// FrameNumber is updated even when nothing changed, but the message is dispatched only
			// if it holds records.
			if( reportingMsg.Variables.Count > 0 )
			{
				GameSystem.Dispatch( reportingMsg, null );
			}
		}

		/// <summary>
		/// Picks the change message by the reference's type and dispatches it with the variable's
		/// full name. Any other type only logs a warning.
		/// </summary>
		private void NotifyChanged( DevVariable devVar )
		{
			var type = devVar.Reference.Type;
			if( type == typeof( bool ) )
			{
				boolChangedMsg.Value = devVar.Reference.BoolValue;
				boolChangedMsg.Dispatch( devVar.FullName );
			}
			else if( type == typeof( int ) )
			{
				intChangedMsg.Value = devVar.Reference.IntValue;
				intChangedMsg.Dispatch( devVar.FullName );
			}
			else if( type == typeof( float ) )
			{
				floatChangedMsg.Value = devVar.Reference.FloatValue;
				floatChangedMsg.Dispatch( devVar.FullName );
			}
			else if( type == typeof( string ) )
			{
				stringChangedMsg.Value = devVar.Reference.StringValue;
				stringChangedMsg.Dispatch( devVar.FullName );
			}
			else if( type.IsEnum )
			{
				enumChangedMsg.Value = devVar.Reference.EnumValue;
				enumChangedMsg.Dispatch( devVar.FullName );
			}
			else
			{
				Debug.LogWarning( "Watcher.NotifyChanged(): UnknownType: " + type );
			}
		}

	}
}
