namespace JalvaTec;

// 저울 장비
internal sealed record ScaleDevice(long Id, string Name, string Model, string Note, int PluCount, string LastImport);
