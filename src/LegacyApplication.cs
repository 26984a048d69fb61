using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Xml;

namespace MultiClockIn;

/// <summary>
/// The Application.Properties that the earlier Xamarin.Forms build saved, so that App can move
/// them into Preferences. Xamarin.Forms kept them as "PropertyStore.forms" in the app's isolated
/// storage: a Dictionary&lt;string, object&gt; written by DataContractSerializer as binary XML.
/// Properties is empty when there is no such file. The file is read afresh on each use.
/// </summary>
public class LegacyApplication
{
	public static LegacyApplication Current => new LegacyApplication();

	public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

	LegacyApplication()
	{
		try
		{
			using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
			if (store.FileExists("PropertyStore.forms") == false)
				return;
			using IsolatedStorageFileStream stream = store.OpenFile("PropertyStore.forms", FileMode.Open, FileAccess.Read);
			using XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
			DataContractSerializer dcs = new DataContractSerializer(typeof(Dictionary<string, object>));
			Properties = (Dictionary<string, object>)dcs.ReadObject(reader);
		}
		catch (Exception)
		{
			// An unreadable store counts as none.
		}
	}
}
