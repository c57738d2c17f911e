using System;

namespace smnetjs
{
	/// <summary>
	/// Marks a class for embedding. Name is the class and constructor name in script;
	/// AccessibleName, used for static classes, falls back to Name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class JSEmbedded : Attribute
	{
		public string Name { get; set; }
		public string AccessibleName { get; set; }
		public bool Indexed { get; set; }
	}

	/// <summary>
	/// Hides a field, property or method from scripts.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
	public class JSIgnore : Attribute
	{
	}

	/// <summary>
	/// Names a field or property for scripts; Enumerate is on by default.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class JSProperty : Attribute
	{
		public string Name { get; set; }
		public bool Enumerate { get; set; } = true;
	}

	/// <summary>
	/// Names a method for scripts. Script and Object pass the calling JSScript and the
	/// native object as leading parameters.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public class JSMethod : Attribute
	{
		public string Name { get; set; }
		public bool Overridable { get; set; }
		public bool Enumerate { get; set; } = true;
		public bool Script { get; set; }
		public bool Object { get; set; }
	}
}
