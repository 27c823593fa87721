/*
 * A signature block: a list of parties, each four strings.
 */
namespace JalvaTec;

internal sealed record RSign(List<RSignParty> Parties) : RBlock;

internal sealed record RSignParty(string Role, string Company, string PersonLabel, string Person);
