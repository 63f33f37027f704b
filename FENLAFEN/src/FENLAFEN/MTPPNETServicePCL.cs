/*
 * Carries reader commands over TCP through MTTCPPCL. Outgoing bytes are SLIP-framed by
 * MTSliperOut; incoming bytes accumulate in MTSlipperIn, whose finished frames lose their first
 * byte before reaching m_commandDataHandler. setAddress parses the host and port that connect
 * uses.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace FENLAFEN
{
    public class MTPPNETServicePCL : MTPPBaseService
    {
        public const string TCP_HEADER = "IP://";
        
        private string ip_address;
        /// <summary>
        /// Kept as text and replaced by setAddress when the address carries ":port"; connect parses
        /// it with int.Parse.
        /// </summary>
        private string port_number = "26";

        private MTTCPPCL tcpDevice = new MTTCPPCL();

        private MTSlipperIn InFilter = new MTSlipperIn();
        private MTSliperOut OutFilter = new MTSliperOut();
       
        /// <summary>
        /// Leading frame byte; getResponse sends GetFeatureByte.
        /// </summary>
        private enum SliperBytes { GetFeatureByte = 0, SetFeatureByte = 1, ResponseByte = 2, InputByte = 3 };


        public MTPPNETServicePCL() : base()
        {            
            InFilter.OnDataReady += InFilter_OnDataReady;

            tcpDevice.OnDataReceived += tcpDevice_OnDataReceived;

            tcpDevice.OnError += tcpDevice_OnError;
        }

        /// <summary>
        /// Drops the leading frame-type byte so handlers see only the payload.
        /// </summary>
        private void InFilter_OnDataReady(object sender, Byte[] e)
        {
            if (m_commandDataHandler != null)
                                m_commandDataHandler(e.Skip(1).ToArray());
        }

        /// <summary>
        /// Reports DISCONNECTED straight to m_serviceStateHandler, without calling setState.
        /// </summary>
        private void tcpDevice_OnError(object sender, EventArgs e)
        {
            if(m_serviceStateHandler != null)
                m_serviceStateHandler(MTServiceState.STATE_DISCONNECTED);
        }

        private void tcpDevice_OnDataReceived(object sender, byte[] e)
        {
            InFilter.Add(e);
        }

        /// <summary>
        /// Returns one fixed entry and builds nothing when the handler is null.
        /// </summary>
        public new static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            if (deviceListEventHandler != null)
            {
                List<MTDeviceInformation> deviceNames = new List<MTDeviceInformation>();
                MTDeviceInformation mtp = new MTDeviceInformation();
                mtp.Address = TCP_HEADER + "10.57.10.120";
                mtp.Id = TCP_HEADER + "10.57.10.120";
                mtp.Name = "DynaPro@" + "10.57.10.120";
                mtp.ProductId = 0x3004;
                deviceNames.Add(mtp);

                deviceListEventHandler(MTConnectionType.TCP, deviceNames);
            }
        }

        public override void connect()
        {
            m_state = MTServiceState.STATE_DETACHED;
            setState(MTServiceState.STATE_CONNECTING);
            Task<bool> t = tcpDevice.Open(ip_address, int.Parse(port_number));
            t.ContinueWith(t1 =>
            {
                // Any result other than true ends in DETACHED, not DISCONNECTED.
                if (t.IsCompleted && t.Result)
                    setState(MTServiceState.STATE_CONNECTED);
                else
                    setState(MTServiceState.STATE_DETACHED);
            });
        }

        public override void disconnect()
        {
            setState(MTServiceState.STATE_DISCONNECTING);
            tcpDevice.Close();
            setState(MTServiceState.STATE_DETACHED);
        }

        /// <summary>
        /// Blocks the caller for up to 30 seconds; on timeout it returns without error and the send
        /// keeps running.
        /// </summary>
        public override void sendData(Byte[] data)
        {
            Task sending = Task.Run(async () =>
            {
                await tcpDevice.Send(OutFilter.Convert(data));
            });
            sending.Wait(30000);            
        }

        public override void setAddress(string address)
        {
            string newAddress = address.ToUpper();

            if (newAddress.StartsWith(TCP_HEADER))
            {
                newAddress = newAddress.Substring(TCP_HEADER.Length);
            }

            int index = newAddress.IndexOfAny(new char[] { '/', '\\' });
            if (index >= 0)
                newAddress = newAddress.Substring(0, index);

            int indexPort = newAddress.IndexOf(':');
            if (indexPort >= 0)
            {
                port_number = UInt32.Parse(newAddress.Substring(indexPort + 1)).ToString();
                newAddress = newAddress.Substring(0, indexPort);
            }

            ip_address = newAddress;
            base.setAddress(address);
        }

        protected override void getResponse(UInt32 responseId)
        {
            // Sends a framed [GetFeatureByte, report ID] request without awaiting it; the reply
            // arrives through InFilter.
            tcpDevice.Send(OutFilter.Convert(new Byte[] { (Byte)SliperBytes.GetFeatureByte, (Byte)responseId }));
        }
    }
}
