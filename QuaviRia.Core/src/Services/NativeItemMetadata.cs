/*
 * Item id, name, description and stack size as one immutable record.
 */
namespace QuaviRia.Core.Services;

public sealed record NativeItemMetadata(int Id, string Name, string Description, int StackSize);
