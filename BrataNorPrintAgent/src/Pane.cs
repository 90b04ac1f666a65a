using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent;

/// The pane a worker is looking at.
public enum Pane { Printers, Activity, Settings }
