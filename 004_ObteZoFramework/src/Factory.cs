/*
 * Creates T instances by reflection from T itself, from a given runtime type, or from a type name
 * found in an assembly file, and casts each result to T.
 */
#region Using Statements

using System;
using System.Reflection;

#endregion Using Statements

namespace ObteZo.Framework
{
	public sealed class Factory<T> : Singleton<Factory<T>>
	{
		public T Create(params object[] xiArgs)
		{
			var value = (T) Activator.CreateInstance(typeof(T), xiArgs);
			return value;
		}

		public T Create(Type xiType, params object[] xiArgs)
		{
			Assert.NonNullReference(xiType, "xiType");

			var value = (T) Activator.CreateInstance(xiType, xiArgs);
			return value;
		}

		public T Create(string xiTypeName, string xiAssemblyName, params object[] xiArgs)
		{
			Assert.NonEmptyString(xiTypeName, "xiTypeName");
			Assert.NonEmptyString(xiAssemblyName, "xiAssemblyName");

            // GetAssemblyName reads a file path, so xiAssemblyName must name an assembly file; an
            // unknown type name makes GetType return null, and CreateInstance then throws.
            Assembly ass = Assembly.Load(AssemblyName.GetAssemblyName(xiAssemblyName));
            Type typ = ass.GetType(xiTypeName);
		    var value = (T) Activator.CreateInstance(typ, xiArgs);
			return value;
		}
	}
}
