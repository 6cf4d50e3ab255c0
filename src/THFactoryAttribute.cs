/*
 * Marks a class or struct with a type whose public static parameterless AddToFactory method it
 * invokes on request, skipping the call if none exists.
 */
using System;
using System.Reflection;

namespace WelveRex
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class THFactoryAttribute : Attribute
	{
		private MethodInfo _mInfo; 

		public THFactoryAttribute(Type t)
		{
			_mInfo = t.GetMethod("AddToFactory", BindingFlags.Static | BindingFlags.Public);
		}

		internal void AddToFactory()
		{
			if (_mInfo != null)
			{
				_mInfo.Invoke(null, null);
			}
		}
	}
}
