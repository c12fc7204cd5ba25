/*
 * Immutable record holding one network adapter's details as strings.
 */
namespace Syrenex;

public sealed record NetAdapter(string Name, string Description, string Type, string Status,
                                string Mac, string Ipv4, string Gateway, string Dns, string Speed);
