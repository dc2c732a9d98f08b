using System;
using System.Resources;

namespace AlraLio.DataTransfer
{
	/// <summary>
	/// The strings of the data transfer, read from DataTransferStrings.resx.
	/// </summary>
	public class ResourceBundleDataTransfer
	{
		/// <summary>
		/// The one instance
		/// </summary>
		private static ResourceBundleDataTransfer m_instance = new ResourceBundleDataTransfer();

		/// <summary>
		/// The manager of the embedded strings
		/// </summary>
		private ResourceManager m_resourceManager = new ResourceManager("AlraLio.DataTransfer.DataTransferStrings",
			typeof(ResourceBundleDataTransfer).Assembly);

		private ResourceBundleDataTransfer()
		{
		}

		/// <summary>
		/// The one instance.
		/// </summary>
		public static ResourceBundleDataTransfer Instance
		{
			get { return m_instance; }
		}

		/// <summary>
		/// Get a string of the bundle.
		/// </summary>
		/// <param name="key">The name of the string.</param>
		/// <returns>The string, in the current UI culture.</returns>
		public string GetString(string key)
		{
			return m_resourceManager.GetString(key);
		}
	}
}
