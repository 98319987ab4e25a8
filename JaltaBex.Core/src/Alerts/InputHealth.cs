/*
 * Health verdict for an input. Ignored is zero, the default value.
 */
namespace JaltaBex.Core.Alerts;

public enum InputHealth { Ignored = 0, Healthy = 1, Problem = 2 }
