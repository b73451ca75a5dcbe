namespace Evdelin {
	sealed class ValideManager {
		internal enum Severity { LACK, RDFS, SCHEMATRON, OTHER }
	}
}
