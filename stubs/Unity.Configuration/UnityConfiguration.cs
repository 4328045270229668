// Stands in for Unity's configuration package (Microsoft.Practices.Unity.Configuration), which no
// registry serves for the Unity 5 that the launcher uses. It reads the "unity" section of the
// app's config file and registers each <register type mapTo name> of one <container> into a
// Unity container; type and mapTo are assembly-qualified type names.
using System;
using System.Configuration;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Unity;

namespace Microsoft.Practices.Unity.Configuration
{
	public class UnityConfigurationSection : ConfigurationSection
	{
		public XElement Xml { get; private set; }

		protected override void DeserializeSection(XmlReader reader)
		{
			Xml = XElement.Load(reader);
		}
	}

	public static class UnityContainerExtensions
	{
		/// <summary>
		/// Loads the container without a name.
		/// </summary>
		public static IUnityContainer LoadConfiguration(this IUnityContainer container)
		{
			return LoadConfiguration(container, "");
		}

		/// <summary>
		/// Throws when the section has no container of that name.
		/// </summary>
		public static IUnityContainer LoadConfiguration(this IUnityContainer container, string containerName)
		{
			var section = ConfigurationManager.GetSection("unity") as UnityConfigurationSection;
			if (section == null)
				throw new ConfigurationErrorsException("The configuration has no unity section");
			var element = section.Xml.Elements().FirstOrDefault(e => e.Name.LocalName == "container" && ((string)e.Attribute("name") ?? "") == (containerName ?? ""));
			if (element == null)
				throw new ArgumentException($"The unity section has no container named '{containerName}'", nameof(containerName));
			foreach (var register in element.Elements().Where(e => e.Name.LocalName == "register"))
			{
				var type = Type.GetType((string)register.Attribute("type"), true);
				var mapTo = register.Attribute("mapTo") == null ? type : Type.GetType((string)register.Attribute("mapTo"), true);
				container.RegisterType(type, mapTo, (string)register.Attribute("name"));
			}
			return container;
		}
	}
}
