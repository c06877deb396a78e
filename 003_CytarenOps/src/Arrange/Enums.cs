namespace Cytaren.Ops.Arrange;

/// <summary>Which plates an arrangement may change.</summary>
public enum Scope { Plate, AllPlates, FewestPlates }

/// <summary>How the filaments are shared between the nozzles.</summary>
public enum NozzleMode { Auto, Manual, Current }

/// <summary>Among maps placing the same, which one wins.</summary>
public enum NozzlePriority { Balanced, LeastPurge, MostRoom }

/// <summary>Where the prime tower goes.</summary>
public enum TowerPlace { BackLeft, BackRight, FrontLeft, FrontRight, Best, Keep }

/// <summary>Pack tight, or spread the objects over the plate.</summary>
public enum Goal { Pack, Spread }

/// <summary>Which turns an object may take.</summary>
public enum Turns { Free, Quarter, None }

/// <summary>The corner a packing grows from.</summary>
public enum Anchor { Center, FrontLeft, FrontRight, BackLeft, BackRight }

public enum Severity { Warning, Error }
