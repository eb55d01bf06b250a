/*
 * Settings base whose subclasses call OnDataChanged after changing state. Each notice goes to the
 * actor from MountToolConfiguration, and subclasses may override this.
 */
using WelmeVio.Settings;
using System.Runtime.Serialization;


namespace MountToolLib.Providers.Mountable
{
	[ClassSetting(ClassSectionType.Section)]
	[System.Serializable]
	public class DataChangedSettingsObject:SettingsBase
	{
	    protected DataChangedSettingsObject()
	    {
	    }

		public DataChangedSettingsObject(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		protected virtual void OnDataChanged()
		{
			MountToolConfiguration.GetDataChangedActor().DataChangedAction();
		}
	}
}
