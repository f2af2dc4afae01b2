// Stand-in for DiFramework, the small injection framework that Service and Provider name.
// Container.Initialize fills each static field marked [Injection] whose type is an array of a
// class marked [Injection] with one instance of each concrete subclass of the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DiFramework
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
	public sealed class InjectionAttribute : Attribute
	{
	}

	public static class Container
	{
		public static void Initialize()
		{
			var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).ToArray();
			foreach (var type in types)
			{
				foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				{
					var element = field.FieldType.GetElementType();
					if (!field.FieldType.IsArray || !field.IsDefined(typeof(InjectionAttribute), false)) continue;
					if (element == null || !element.IsDefined(typeof(InjectionAttribute), false)) continue;

					var instances = types
						.Where(t => t.IsClass && !t.IsAbstract && element.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
						.Select(t => Activator.CreateInstance(t))
						.ToArray();
					var array = Array.CreateInstance(element, instances.Length);
					Array.Copy(instances, array, instances.Length);
					field.SetValue(null, array);
				}
			}
		}

		static IEnumerable<Type> LoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}
