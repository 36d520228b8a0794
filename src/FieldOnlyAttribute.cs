/*
 * Empty marker attribute that the compiler accepts only on fields.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
internal class FieldOnlyAttribute : Attribute {
}
