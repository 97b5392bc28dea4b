namespace Melteria.Masterdata.Localization;

/// <summary>Marker of the master-data texts; a key with no text reads as itself.</summary>
public class MasterdataResource;
