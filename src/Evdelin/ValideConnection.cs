namespace Evdelin {
	sealed class ValideConnection {
		/// <summary>User-Agent sent with every download.</summary>
		internal const string USER_AGENT= "Evdelin/1.0";
	}
}
