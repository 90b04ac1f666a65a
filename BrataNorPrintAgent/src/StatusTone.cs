using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent;

/// How a status should read: information, something ready, something that needs the worker,
/// or something that has stopped working.
public enum StatusTone { Neutral, Good, Attention, Critical }
