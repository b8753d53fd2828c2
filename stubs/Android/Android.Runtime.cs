// Stands in for Android.Runtime and Java.Interop of Mono.Android: peer handles, the binding attributes and JavaCast.
using System;

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.All)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class PreserveAttribute : Attribute
	{
		public bool AllMembers { get; set; }
	}

	public static class Extensions
	{
		// The peer is the .NET object itself, so a cast is a type check.
		public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
		{
			if (instance == null) return null;
			return instance as TResult ?? throw new InvalidCastException($"{instance.GetType().FullName} is not a {typeof(TResult).FullName}");
		}
	}

	public static class ResourceIdManager
	{
		// Resource ids are the designer's constants here; nothing to update.
		public static void UpdateIdValues() { }
	}
}

namespace Java.Interop
{
	// Names a method as the Java side sees it (for JavaScript bridges and callbacks).
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute() { }
		public ExportAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportFieldAttribute : Attribute
	{
		public ExportFieldAttribute(string name) { Name = name; }
		public string Name { get; }
	}
}
