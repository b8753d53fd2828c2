// Stands in for Java.Lang and Java.Lang.Reflect of Mono.Android: the peer Object with its handle, boxed values, exceptions and reflection over .NET types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;

namespace Java.Lang
{
	public class Object : IJavaObject, IDisposable
	{
		static long lastHandle;
		IntPtr handle;

		/// <summary>
		/// The handle is the next value of a process-wide counter, not a JNI reference to a Java
		/// peer as in Mono.Android.
		/// </summary>
		public Object() { handle = new IntPtr(Interlocked.Increment(ref lastHandle)); }
		/// <summary>
		/// Both arguments are ignored and the object gets a fresh counter handle, unlike
		/// Mono.Android, which wraps the given Java reference under the given ownership.
		/// </summary>
		public Object(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

		// Zero once disposed, as the peer's JNI reference is then gone.
		public IntPtr Handle => handle;
		public Class Class => Class.FromType(GetType());

		public void Dispose()
		{
			if (handle == IntPtr.Zero) return;
			Dispose(true);
			handle = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing) { }

		public static implicit operator Object(string value) => value == null ? null : new String(value);
		public static implicit operator Object(int value) => new Integer(value);
		/// <summary>
		/// In this stub, long, bool, double and float become a Boxed wrapper around the .NET value,
		/// unlike Mono.Android, which makes the matching Java.Lang.Long, Boolean, Double or Float.
		/// </summary>
		public static implicit operator Object(long value) => new Boxed(value);
		public static implicit operator Object(bool value) => new Boxed(value);
		public static implicit operator Object(double value) => new Boxed(value);
		public static implicit operator Object(float value) => new Boxed(value);
		public static explicit operator string(Object value) => value?.ToString();
		public static explicit operator int(Object value) => Convert.ToInt32(Unbox(value));
		public static explicit operator long(Object value) => Convert.ToInt64(Unbox(value));
		public static explicit operator bool(Object value) => Convert.ToBoolean(Unbox(value));
		public static explicit operator double(Object value) => Convert.ToDouble(Unbox(value));
		public static explicit operator float(Object value) => Convert.ToSingle(Unbox(value));

		internal static object Unbox(object value) => value is Boxed b ? b.Value : value is String s ? s.ToString() : value;
		internal static Object Box(object value) => value == null ? null : value as Object ?? (value is string s ? new String(s) : value is int i ? new Integer(i) : new Boxed(value));
	}

	// A .NET value seen from the Java side (java.lang.Long, Boolean, Double...).
	public class Boxed : Object
	{
		public Boxed(object value) { Value = value; }
		public object Value { get; }
		public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
		public override bool Equals(object obj) => obj is Boxed b && Equals(Value, b.Value);
		public override int GetHashCode() => Value?.GetHashCode() ?? 0;
	}

	public sealed class Integer : Boxed
	{
		public Integer(int value) : base(value) { }
		public static Class Type { get; } = Class.FromType(typeof(int));
	}

	public interface ICharSequence : IJavaObject { }

	public sealed class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) { this.value = value ?? ""; }
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is String s && s.value == value;
		public override int GetHashCode() => value.GetHashCode();
	}

	public sealed class StringBuilder : Object
	{
		readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();
		public StringBuilder Append(object value) { sb.Append(Unbox(value)); return this; }
		public override string ToString() => sb.ToString();
	}

	public sealed class Void : Object { }

	public interface IRunnable : IJavaObject
	{
		void Run();
	}

	// Runs a .NET action where a Runnable is wanted.
	public sealed class Runnable : Object, IRunnable
	{
		readonly Action action;
		public Runnable(Action action) { this.action = action; }
		public void Run() => action();
	}

	public static class Math
	{
		/// <summary>
		/// In this stub, int.MinValue throws OverflowException from System.Math.Abs, unlike
		/// java.lang.Math.abs, which returns Integer.MIN_VALUE unchanged.
		/// </summary>
		public static int Abs(int value) => System.Math.Abs(value);
		public static double Abs(double value) => System.Math.Abs(value);
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception inner) : base(message, inner) { }
	}
	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception inner) : base(message, inner) { }
	}
	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
	}
	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException() { }
		public IllegalArgumentException(string message) : base(message) { }
	}
	public class IllegalStateException : RuntimeException
	{
		public IllegalStateException() { }
		public IllegalStateException(string message) : base(message) { }
	}
	public class Error : Throwable
	{
		public Error(string message) : base(message) { }
	}
	public class OutOfMemoryError : Error
	{
		public OutOfMemoryError(string message) : base(message) { }
	}

	// A type's metadata over .NET reflection.
	public sealed class Class : Object
	{
		Class(Type type) { NetType = type; }
		public Type NetType { get; }
		public static Class FromType(Type type) => new Class(type);
		public ClassLoader ClassLoader => ClassLoader.System;
		public string Name => NetType.FullName;

		/// <summary>
		/// Non-public methods are found too, unlike Java's getMethod, which finds only public ones.
		/// </summary>
		public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
		{
			// java.lang.String arrives as a .NET string (Invoke unboxes it), so a method takes it as one.
			var m = NetType.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
				null, parameterTypes.Select(p => p.NetType == typeof(String) ? typeof(string) : p.NetType).ToArray(), null);
			if (m == null) throw new NoSuchMethodException(name);
			return new Reflect.Method(m);
		}

		public Reflect.Field GetField(string name)
		{
			var f = NetType.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
			if (f == null) throw new NoSuchFieldException(name);
			return new Reflect.Field(f);
		}

		public Reflect.Field[] GetDeclaredFields() =>
			NetType.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
				.Select(f => new Reflect.Field(f)).ToArray();
	}

	public class ReflectiveOperationException : Exception
	{
		public ReflectiveOperationException(string message) : base(message) { }
	}
	public sealed class NoSuchMethodException : ReflectiveOperationException
	{
		public NoSuchMethodException(string message) : base(message) { }
	}
	public sealed class NoSuchFieldException : ReflectiveOperationException
	{
		public NoSuchFieldException(string message) : base(message) { }
	}

	public sealed class ClassLoader : Object
	{
		internal static readonly ClassLoader System = new ClassLoader();
	}

	// Runtime.Exec knows the one command the app runs: "logcat -d -f <file>", which dumps the Log buffer.
	public sealed class Runtime : Object
	{
		static readonly Runtime runtime = new Runtime();
		public static Runtime GetRuntime() => runtime;

		public Process Exec(string command)
		{
			var args = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (args.Length == 0 || args[0] != "logcat")
				throw new Java.IO.IOException("Cannot run program \"" + (args.Length > 0 ? args[0] : "") + "\"");
			var file = Array.IndexOf(args, "-f") is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
			var dump = string.Join("\n", Android.Util.Log.Lines) + "\n";
			if (file != null) System.IO.File.WriteAllText(file, dump);
			// The returned Process has already finished with exit code 0, so WaitForAsync
			// completes at once. The dump is written before Exec returns, not by a separate
			// process as on a device.
			return new Process(Task.FromResult(0));
		}
	}

	public sealed class Process : Object
	{
		readonly Task<int> exit;
		internal Process(Task<int> exit) { this.exit = exit; }
		public Task<int> WaitForAsync() => exit;
	}
}

namespace Java.Lang.Reflect
{
	public sealed class Field : Java.Lang.Object
	{
		readonly FieldInfo info;
		internal Field(FieldInfo field) { info = field; }
		public string Name => info.Name;
		public bool Accessible { get; set; }
		public Java.Lang.Object Get(Java.Lang.Object obj)
		{
			if (!info.IsPublic && !Accessible) throw new IllegalAccessException(info.Name);
			return Java.Lang.Object.Box(info.GetValue(info.IsStatic ? null : obj));
		}
	}

	public sealed class Method : Java.Lang.Object
	{
		readonly MethodInfo method;
		internal Method(MethodInfo method) { this.method = method; }
		public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args) =>
			Java.Lang.Object.Box(method.Invoke(method.IsStatic ? null : obj, args.Select(Java.Lang.Object.Unbox).ToArray()));
	}

	public sealed class IllegalAccessException : ReflectiveOperationException
	{
		public IllegalAccessException(string message) : base(message) { }
	}
}
