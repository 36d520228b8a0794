/*
 * Method-only attributes that record a Type, which can be set only through the constructor; the
 * sealed variant adds nothing beyond being sealed.
 */
using System;


[AttributeUsage(AttributeTargets.Method, Inherited = false)]
class TypeAttribute : Attribute
{
	Type targetType;
	public Type TargetType	
	{
		get { return this.targetType; }
		private set { this.targetType = value; }
	}
	public TypeAttribute(Type type) { this.TargetType = type; }
}


[AttributeUsage(AttributeTargets.Method, Inherited = false)]
sealed class SealedTypeAttribute : TypeAttribute
{
	public SealedTypeAttribute(Type type) : base(type)
	{
	}
}
