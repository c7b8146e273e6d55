/*
 * Declares the immutable item definition record in a file-scoped namespace.
 */
using System.Collections.Generic; using Godot; namespace ZaltaNia;
/// <summary>
/// Positional properties are init-only, so change one with a with-expression copy.
/// </summary>
public sealed record ItemDef(ItemId Id,string Name,int MaxStack,ToolKind Tool,Color Color,string Short);
