// Stands in for the Java runtime bindings (Java.Lang, Java.IO, Java.Lang.Reflect) of the Android platform.
using System.Reflection;
using Android.Runtime;

namespace Java.Lang
{
	/// <summary>Base of every platform object: disposable, convertible from int and string as in the binding.</summary>
	public class Object : IJavaObject, IDisposable
	{
		object _value;

		/// <summary>Whether Dispose has run.</summary>
		protected bool IsDisposed { get; private set; }

		public Object() { }
		public Object(IntPtr handle, JniHandleOwnership transfer) { }
		internal Object(object value) { _value = value; }

		/// <summary>A handle of its own (no JNI here), non-zero while alive.</summary>
		public IntPtr Handle => IsDisposed ? IntPtr.Zero : 1;

		/// <summary>The Java class of this object.</summary>
		public Class Class => Class.FromType(GetType());

		/// <summary>The boxed value of an object made from an int or string.</summary>
		internal object Value => _value;

		/// <summary>Disposes once; later calls are harmless.</summary>
		public void Dispose()
		{
			if (IsDisposed) return;
			Dispose(true);
			IsDisposed = true;
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }

		public virtual bool Equals(Object obj) => obj is not null && (ReferenceEquals(this, obj) || (_value != null && _value.Equals(obj._value)));
		public override bool Equals(object obj) => obj is Object o ? Equals(o) : base.Equals(obj);
		public override int GetHashCode() => _value?.GetHashCode() ?? base.GetHashCode();
		public override string ToString() => _value?.ToString() ?? GetType().FullName;

		public static implicit operator Object(int value) => new Object(value);
		public static implicit operator Object(long value) => new Object(value);
		public static implicit operator Object(bool value) => new Object(value);
		public static implicit operator Object(string value) => value == null ? null : new Object(value);
		public static explicit operator int(Object value) => Convert.ToInt32(value._value);
		public static explicit operator string(Object value) => value?.ToString();
	}

	/// <summary>A Java class: a .NET type here, with reflection on its members.</summary>
	public sealed class Class : Object
	{
		readonly Type _type;
		Class(Type type) { _type = type; }

		public static Class FromType(Type type) => new Class(type);

		/// <summary>Finds a field by name; Java's private fields (e.g. "mEditor") do not exist here.</summary>
		public Reflect.Field GetDeclaredField(string name)
		{
			var f = _type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (f == null) throw new NoSuchFieldException(name);
			return new Reflect.Field(f);
		}
	}

	public interface ICharSequence : IJavaObject
	{
		int Length();
		string ToString();
	}

	/// <summary>A Java string as a char sequence.</summary>
	public sealed class String : Object, ICharSequence
	{
		readonly string _s;
		public String(string s) : base(s) { _s = s ?? ""; }
		public int Length() => _s.Length;
		public override string ToString() => _s;
	}

	public class Exception : System.Exception
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public class IllegalStateException : Exception
	{
		public IllegalStateException(string message) : base(message) { }
	}

	public class NoSuchFieldException : Exception
	{
		public NoSuchFieldException(string message) : base(message) { }
	}
}

namespace Java.Lang.Reflect
{
	/// <summary>A field reached by reflection.</summary>
	public sealed class Field : Java.Lang.Object
	{
		readonly FieldInfo _field;
		internal Field(FieldInfo field) { _field = field; }

		public bool Accessible { get; set; }
		public Java.Lang.Object Get(Java.Lang.Object obj) => _field.GetValue(obj) switch { null => null, Java.Lang.Object o => o, var v => new Java.Lang.Object(v) };
		public int GetInt(Java.Lang.Object obj) => Convert.ToInt32(_field.GetValue(obj));
		public void Set(Java.Lang.Object obj, Java.Lang.Object value) => _field.SetValue(obj, value);
		public void Set(Java.Lang.Object obj, Java.Lang.Object[] value) => _field.SetValue(obj, value);
	}
}

namespace Java.IO
{
	/// <summary>A file path.</summary>
	public class File : Java.Lang.Object
	{
		public File(string pathname) { Path = pathname; }
		public File(File parent, string child) { Path = System.IO.Path.Combine(parent.Path, child); }

		/// <summary>The path as given.</summary>
		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => System.IO.Path.GetFileName(Path);
		public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
		public override string ToString() => Path;
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}
}

// Namespaces the app imports without using anything from them.
namespace Java.Interop { public static class Placeholder { } }
namespace Java.Security { public static class Placeholder { } }
namespace Java.Sql { public static class Placeholder { } }
