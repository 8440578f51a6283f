/*
 * Wraps a UdpClient bound to an IPv4 port with broadcast enabled, and both receives continuously
 * and sends datagrams. The constructor starts an asynchronous receive. Each completion runs
 * ReceiveDiscoverCallback, which may raise EventReceiveData with a copy of the datagram and then
 * starts the next receive, so one receive is pending at a time. Dispose closes the client, which
 * ends the pending receive and stops the loop. Handlers run on the thread that completes the
 * receive, not on the thread that created the object. Static helpers convert between strings,
 * bytes and streams as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class Udp : IDisposable
            {
                private UdpClient _udp;

                public delegate void ReceiveDataDelegate(object sender, ReceiveDataEventArgs e);

                public class ReceiveDataEventArgs : EventArgs
                {
                    private IPEndPoint _ipendpoint;
                    private byte[] _data;

                    public IPEndPoint IPEndPoint
                    {
                        get { return _ipendpoint; }
                        set { this._ipendpoint = value; }
                    }

                    public byte[] Data
                    {
                        get { return _data; }
                        set { this._data = value; }
                    }

                    public ReceiveDataEventArgs(IPEndPoint ipendpoint, byte[] data)
                    {
                        this.IPEndPoint = ipendpoint;
                        // The payload is copied, so the handler gets its own array.
                        this.Data = new byte[data.Length];
                        data.CopyTo(this.Data, 0);
                    }

                    /// <summary>
                    /// This constructor leaves both properties null.
                    /// </summary>
                    public ReceiveDataEventArgs()
                    {
                    }

                }

                /// <summary>
                /// Raised for each received datagram unless it is filtered out as coming from this
                /// host. With no subscriber, the datagram is dropped.
                /// </summary>
                public event ReceiveDataDelegate EventReceiveData;

                private bool _include;
                /// <summary>
                /// When false, datagrams whose source address belongs to this host are not passed
                /// to EventReceiveData.
                /// </summary>
                public bool IncludeLoopBack
                {
                    get { return _include; }
                    set { this._include = value; }
                }

                public Udp(int port)
                    : this(port, false)
                {
                }

                public Udp(int port, bool include)
                {
                    this.IncludeLoopBack = include;

                    // 使わないと分かっているIPv6の受信を止めている
                    _udp = new UdpClient(port, AddressFamily.InterNetwork);
                    _udp.EnableBroadcast = true;
                    _udp.BeginReceive(new AsyncCallback(ReceiveDiscoverCallback), _udp);
                }

                public void Dispose()
                {
                    try
                    {
                        // Closing makes the pending receive complete, and the callback then meets
                        // ObjectDisposedException, which ends the loop there.
                        _udp.Close();
                    }
                    catch { } // ignore exception
                }

                #region 送信関連

                protected void ReceiveDiscoverCallback(IAsyncResult ar)
                {
                    try
                    {
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                        // EndReceive fills remoteEP with the sender's address.
                        byte[] data = _udp.EndReceive(ar, ref remoteEP);

                        // イベントへコール

                        if (EventReceiveData != null)
                        {
                            // ループバックの場合は返却しない
                            if (!IncludeLoopBack && IsLoopBack(remoteEP.Address)) ;
                            else
                            {
                                // Reached when IncludeLoopBack is true or the sender is not local.
                                // The if above has an empty body, so a local sender is skipped.
                                EventReceiveData(this, new ReceiveDataEventArgs(remoteEP, data));
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any exception, including one thrown by a handler or the
                        // ObjectDisposedException after Dispose, is only printed. The finally
                        // block still tries to restart the receive.
                        Debug.Print(ex.Message);
                    }
                    finally
                    {
                        // これ最後。
                        try
                        {
                            _udp.BeginReceive(new AsyncCallback(ReceiveDiscoverCallback), _udp);
                        }
                        catch (ObjectDisposedException) { } // 破棄後は受信を再開しない
                    }
                }

                /// <summary>
                /// True when ip matches, as text, any unicast address of any local interface,
                /// including the loopback interface. Datagrams this host sent to itself, such as
                /// its own broadcasts, therefore count. The interface list is queried again on
                /// every call.
                /// </summary>
                private bool IsLoopBack(IPAddress ip)
                {
                    bool flag = false;

                    System.Net.NetworkInformation.NetworkInterface[] cards = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                    foreach(System.Net.NetworkInformation.NetworkInterface card in cards)
                    {                    
                        System.Net.NetworkInformation.IPInterfaceProperties ips = card.GetIPProperties();
                        System.Net.NetworkInformation.UnicastIPAddressInformationCollection addrs = ips.UnicastAddresses;

                        foreach(System.Net.NetworkInformation.UnicastIPAddressInformation addr in addrs)
                        {
                            if (string.Compare(addr.Address.ToString(), ip.ToString()) == 0) 
                            {
                                flag = true;
                                break;
                            }
                        }
                    }

                    return flag;
                }



                public int SendString(string msg, string dst, int port)
                {
                    byte[] data = ConvertStringToByte(msg);
                    return SendData(data, dst, port);
                }

                public int SendString(string msg, IPAddress ip, int port)
                {
                    byte[] data = ConvertStringToByte(msg);
                    return SendData(data, ip, port);
                }

                public int SendData(byte[] data, string dst, int port)
                {
                    // 送信
                    int ret = 0;
                    
                    IPAddress addr;
                    // A literal address goes to the IPEndPoint overload. Anything else is treated
                    // as a host name and resolved by UdpClient.Send.
                    if (IPAddress.TryParse(dst, out addr))
                    {
                        // IPアドレス型
                        ret = SendData(data, addr, port);
                    }
                    else
                    {
                        // string型
                        ret = _udp.Send(data, data.Length, dst, port);
                    }

                    return ret;
                }
                public int SendData(byte[] data, IPAddress ip, int port)
                {
                    // 送信
                    return _udp.Send(data, data.Length, new IPEndPoint(ip, port));
                }


                /// <summary>
                /// Receivers of SendString must decode as UTF-8, as these helpers do; GetBytes adds
                /// no byte-order mark.
                /// </summary>
                public static string ConvertByteToString(byte[] data)
                {
                    return Encoding.UTF8.GetString(data);
                }

                public static byte[] ConvertStringToByte(string data)
                {
                    return Encoding.UTF8.GetBytes(data);
                }

                public static string ConverStreamToString(MemoryStream ms)
                {
                    // ToArray copies the whole stream regardless of its current position.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
                public static MemoryStream ConverStringToStream(string data)
                {
                    return new MemoryStream(ConvertStringToByte(data));
                }
                #endregion

            }
        }
    }
}
