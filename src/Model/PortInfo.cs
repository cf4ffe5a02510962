namespace PelriVik.Model
{
    /// <summary>
    /// The self-hosting ports, and whether each was changed from the installed settings.
    /// </summary>
    public class PortInfo
    {
        public PortInfo(bool enableHttp, int httpPort, bool enableHttps, int httpsPort)
        {
            EnableHttp = enableHttp;
            HttpPort = httpPort;
            EnableHttps = enableHttps;
            HttpsPort = httpsPort;
        }

        public bool EnableHttp { get; set; }
        public int HttpPort { get; set; }
        public bool EnableHttps { get; set; }
        public int HttpsPort { get; set; }
        public bool ChangedHttpPort { get; set; }
        public bool ChangedHttpsPort { get; set; }
    }
}
