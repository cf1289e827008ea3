// Stand-in for IRSDKSharper, the link to the iRacing simulator, which is not here. It holds
// only what the plug-in calls. With no simulator running it reads no data and raises no
// event, as the real link does while iRacing is closed.
using System;
using System.Collections.Generic;

namespace IRSDKSharper
{
    public class IRacingSdk
    {
        public IRacingSdk(bool throwOnDataErrors)
        {
        }

#pragma warning disable CS0067 // Raised only while a simulator is running.
        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action OnSessionInfo;
        public event Action OnTelemetryData;
#pragma warning restore CS0067

        /// <summary>
        /// Kept as set; it paces OnTelemetryData, which is not raised here.
        /// </summary>
        public int UpdateInterval { get; set; }

        public TelemetryData Data { get; } = new TelemetryData();

        /// <summary>
        /// Would start reading the simulator; with none running there is nothing to read.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }

    public class TelemetryData
    {
        public SessionInfo SessionInfo { get; } = new SessionInfo();

        /// <summary>
        /// Copies up to count values of the named telemetry array into array, from index on,
        /// and returns how many it copied: none, as no simulator sends telemetry.
        /// </summary>
        public int GetIntArray(string name, int[] array, int index, int count)
        {
            return 0;
        }
    }

    public class SessionInfo
    {
        public DriverInfo DriverInfo { get; } = new DriverInfo();
    }

    public class DriverInfo
    {
        public List<Driver> Drivers { get; } = new List<Driver>();
    }

    public class Driver
    {
        public int CarIdx { get; set; }
        public int IRating { get; set; }
        public string LicString { get; set; }
        public string UserName { get; set; }
        public string CarNumber { get; set; }
        public string CarClassShortName { get; set; }
    }
}
