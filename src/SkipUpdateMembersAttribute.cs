/*
 * A marker attribute with no members, allowed only on fields.
 */
using System;

namespace GarsaLio.GalvoNix
{
[AttributeUsage(AttributeTargets.Field)]
public class SkipUpdateMembersAttribute : Attribute
{
}
}
