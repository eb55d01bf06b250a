using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using WelmeVio.Daemons.Settings;

namespace WelmeVio.Settings
{
	/// <summary>Marks a field that is persisted with its object.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class SettingAttribute : Attribute
	{
	}

	/// <summary>Says what the settings of a class are about, for whoever edits them.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SettingContextAttribute : Attribute
	{
		private string description;
		private string section;

		public SettingContextAttribute(string description) : this(description, "")
		{
		}

		public SettingContextAttribute(string description, string section)
		{
			this.description = description;
			this.section = section;
		}

		public string Description
		{
			get { return description; }
		}

		public string Section
		{
			get { return section; }
		}
	}

	/// <summary>Marks a field that is not persisted.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class NonSettingAttribute : Attribute
	{
	}

	public enum ClassSectionType
	{
		Section,
		Object,
		TypeAndFields,
		User,
		UserSettings
	}

	/// <summary>Says how a class's settings are kept.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ClassSettingAttribute : Attribute
	{
		private ClassSectionType sectionType;

		public ClassSettingAttribute(ClassSectionType sectionType)
		{
			this.sectionType = sectionType;
		}

		public ClassSectionType SectionType
		{
			get { return sectionType; }
		}
	}

	/// <summary>
	/// An object whose [Setting] fields are serialized and kept under its SettingsKey in the data
	/// folder, or, with UseServer, through the settings daemon.
	/// </summary>
	[Serializable]
	public abstract class SettingsBase : ISerializable, IDeserializationCallback
	{
		#region Fields

		private static bool useServer = false;

		#endregion

		#region Instance

		protected SettingsBase()
		{
		}

		protected SettingsBase(SerializationInfo info, StreamingContext context)
		{
			Dictionary<string, object> values = new Dictionary<string, object>();
			foreach (SerializationEntry entry in info)
				values[entry.Name] = entry.Value;
			foreach (FieldInfo field in SettingFields(GetType()))
			{
				object value;
				if (values.TryGetValue(FieldKey(field), out value))
					field.SetValue(this, value);
			}
		}

		#endregion

		#region Properties

		/// <summary>Whether settings are loaded and saved through the settings daemon.</summary>
		public static bool UseServer
		{
			get { return useServer; }
			set { useServer = value; }
		}

		/// <summary>The name this object is kept under.</summary>
		protected virtual string SettingsKey
		{
			get { return GetType().FullName; }
		}

		#endregion

		#region Instance Methods

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			foreach (FieldInfo field in SettingFields(GetType()))
				info.AddValue(FieldKey(field), field.GetValue(this), field.FieldType);
		}

		public virtual void OnDeserialization(object sender)
		{
		}

		/// <summary>Keeps the [Setting] fields (not the object itself, which is not remade on load).</summary>
		protected virtual void SaveSettings()
		{
			Write(SettingsKey, SettingsBytes);
		}

		/// <summary>Reloads the [Setting] fields from what is kept; with nothing kept they stay as they are.</summary>
		protected virtual void LoadSettings()
		{
			byte[] data = Read(SettingsKey);
			if (data == null)
				return;
			Dictionary<string, object> values = (Dictionary<string, object>)SettingsStore.Deserialize(data);
			foreach (FieldInfo field in SettingFields(GetType()))
			{
				object value;
				if (values.TryGetValue(FieldKey(field), out value))
					field.SetValue(this, value);
			}
		}

		/// <summary>The [Setting] fields as they are kept.</summary>
		internal byte[] SettingsBytes
		{
			get
			{
				Dictionary<string, object> values = new Dictionary<string, object>();
				foreach (FieldInfo field in SettingFields(GetType()))
					values[FieldKey(field)] = field.GetValue(this);
				return SettingsStore.Serialize(values);
			}
		}

		#endregion

		#region Class Methods

		internal static byte[] Read(string key)
		{
			return UseServer ? SettingsDaemonProxy.Load(key) : SettingsStore.Read(key);
		}

		internal static void Write(string key, byte[] data)
		{
			if (UseServer)
				SettingsDaemonProxy.Save(key, data);
			else
				SettingsStore.Write(key, data);
		}

		private static string FieldKey(FieldInfo field)
		{
			return field.DeclaringType.Name + "." + field.Name;
		}

		private static List<FieldInfo> SettingFields(Type type)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			for (; type != null && type != typeof(SettingsBase); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsDefined(typeof(SettingAttribute), false))
						fields.Add(field);
				}
			}
			return fields;
		}

		#endregion
	}
}
