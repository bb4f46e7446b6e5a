/// <summary>Shared immutable timing port delivered between setup phases, in Stopwatch ticks.</summary>
internal delegate void InstallerPerformanceObserver(string scope, string category, long elapsedStopwatchTicks, long workUnits);
