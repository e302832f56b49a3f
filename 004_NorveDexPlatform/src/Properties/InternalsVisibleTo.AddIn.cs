// The add-in's data-pack preview reads manifests with the same internal JSON helpers
// (State/DataPackJson, DataPackManifestParse) instead of a copy of its own.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NorveDex.AddIn")]
