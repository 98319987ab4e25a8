/*
 * Spot types: recorded, or read live on air.
 */
namespace JaltaBex.Core;

public enum SpotKind { Recorded = 0, LiveRead = 1 }
