using System;
using System.Collections.Generic;

namespace FENLAFEN
{
    public enum MTServiceState
    {
        STATE_DISCONNECTED,
        STATE_CONNECTING,
        STATE_CONNECTED,
        STATE_DISCONNECTING,
        STATE_DETACHED
    }

    public enum MTConnectionType
    {
        TCP,
        HID
    }

    public class MTDeviceInformation
    {
        public string Address;
        public string Id;
        public string Name;
        public ushort ProductId;
    }

    /// <summary>
    /// Base of the transports: holds the address, the device id and the state, and hands every
    /// report that arrives to the data handler and every state change to the state handler.
    /// </summary>
    public abstract class MTPPBaseService
    {
        protected Action<byte[]> m_commandDataHandler;
        protected Action<MTServiceState> m_serviceStateHandler;
        protected MTServiceState m_state = MTServiceState.STATE_DISCONNECTED;
        protected string m_address = "";
        protected string m_deviceID = "";

        public void setCommandDataHandler(Action<byte[]> handler)
        {
            m_commandDataHandler = handler;
        }

        public void setServiceStateHandler(Action<MTServiceState> handler)
        {
            m_serviceStateHandler = handler;
        }

        protected void setState(MTServiceState state)
        {
            m_state = state;
            if (m_serviceStateHandler != null)
                m_serviceStateHandler(state);
        }

        public virtual void setAddress(string address)
        {
            m_address = address;
        }

        public void setDeviceID(string deviceID)
        {
            m_deviceID = deviceID;
        }

        /// <summary>
        /// Lists the devices of every transport; each transport hides this with its own list.
        /// </summary>
        public static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            MTPPNETServicePCL.requestDeviceList(deviceListEventHandler);
            MTPPHIDServicePCL.requestDeviceList(deviceListEventHandler);
        }

        public abstract void connect();
        public abstract void disconnect();
        public abstract void sendData(byte[] data);
        protected abstract void getResponse(uint responseId);
    }
}
