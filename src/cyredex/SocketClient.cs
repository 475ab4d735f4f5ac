/*
 * Maintains a TCP client connection to a server on the IPv4 loopback address and exchanges text
 * messages that end with the ETX character (code 3). Connect opens the socket and starts one
 * asynchronous receive through WaitForData. OnDataReceived decodes the bytes as UTF-8. When the
 * text holds no ETX yet, it keeps that text in the packet's StringBuilder and hands over to
 * ReadRestOfData, which reads synchronously until an ETX appears or the peer stops sending. The
 * finished text is left in RxMessage for callers, and socket errors caught here are recorded in
 * LastError instead of being thrown.
 */
using System.Net;
using System.Net.Sockets;
using System;
using System.Text;
using System.IO;

namespace cyredex
{
  class SocketClient
  {
    /// <summary>
    /// Message terminator: SendMessage appends it to every outgoing message, and received text
    /// counts as complete once it contains it.
    /// </summary>
    internal const char ETX = (char)3;
    internal string RxMessage = "";
    internal string LastError = "";
    /// <summary>
    /// Receive timeout in milliseconds, copied onto the socket by Connect and by the Timeout
    /// setter.
    /// </summary>
    internal int _timeout = 500;
    internal bool isConnected = false;
    internal int ipPort = 8000;
    /// <summary>
    /// Set to loopback by Connect; while it is null, isReallyConnected reports false.
    /// </summary>
    internal IPAddress ipAddress = null;
    private IAsyncResult m_result;
    /// <summary>
    /// Created on the first WaitForData and reused for later receives; it points at OnDataReceived.
    /// </summary>
    public AsyncCallback m_pfnCallBack;
    public Socket m_clientSocket;

    /// <summary>
    /// The setter also updates an already open socket, so a new timeout takes effect without
    /// reconnecting.
    /// </summary>
    public int Timeout
    {
      get { return _timeout; }
      set
      {
        _timeout = value;
        if (m_clientSocket != null)
          m_clientSocket.ReceiveTimeout = _timeout;
      }
    }

    public SocketClient(int ipPort)
    {
      this.ipPort = ipPort;
    }

    internal void CloseSocket()
    {
      if (m_clientSocket != null)
      {
        m_clientSocket.Close();
        m_clientSocket = null;
      }
    }

    internal bool isReallyConnected()
    {
      try
      {
        if (ipAddress == null) return false;
        IPEndPoint ipLocalEndPoint = (IPEndPoint)m_clientSocket.LocalEndPoint;
        Byte[] ipAdressBytes = ipLocalEndPoint.Address.GetAddressBytes();

        return ipAdressBytes[0] + ipAdressBytes[1] + ipAdressBytes[2] + ipAdressBytes[3] > 0 ? true : false;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// State handed through BeginReceive to OnDataReceived and ReadRestOfData: the socket, a
    /// 32768-byte buffer, and the text gathered so far for a message split across reads.
    /// </summary>
    internal class SocketPacket
    {
      public System.Net.Sockets.Socket thisSocket;
      public byte[] dataBuffer = new byte[32768];
      public StringBuilder sb = new StringBuilder();
    }

    /// <summary>
    /// Returns false only for a SocketException. RxMessage is cleared first so text from an earlier
    /// connection is not taken as a reply. On success isConnected is set and the first receive is
    /// started.
    /// </summary>
    internal bool Connect()
    {
      try
      {
        RxMessage = "";
        m_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        m_clientSocket.ReceiveBufferSize = 8096;
        m_clientSocket.SendBufferSize = 8096;
        m_clientSocket.ReceiveTimeout = Timeout;
        // Discover loopback address
        this.ipAddress = System.Net.IPAddress.Loopback;
        int iPortNo = Convert.ToInt32(this.ipPort);
        IPEndPoint ipEnd = new IPEndPoint(ipAddress, iPortNo);
        m_clientSocket.Connect(ipEnd);
        // Wait to receive data
        if (m_clientSocket.Connected)
        {
          UpdateControls(true);
          WaitForData();
        }
      }
      catch (SocketException se)
      {
        LastError = "\nConnection failed, is the server running?\n" + se.Message;
        UpdateControls(false);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Wraps the socket in a new NetworkStream and writer on each call, writes msg plus ETX and
    /// flushes. A NetworkStream built from a Socket does not own it, so disposing the writer leaves
    /// the connection open.
    /// </summary>
    internal void SendMessage(string msg)
    {
      // Send text to the server
      try
      {
        NetworkStream ns = new NetworkStream(m_clientSocket);
        StreamWriter sw = new StreamWriter(ns);
        sw.Write(msg + ETX);
        sw.Flush();
        sw.Dispose();
      }
      catch (SocketException se)
      {
        LastError = se.Message;
      }
      catch (IOException ioe)
      {
        LastError = ioe.Message;
      }
    } // SendMessage (string)

    /* Start waiting for data from the server */
    public void WaitForData()
    {
      try
      {
        if (m_pfnCallBack == null)
          m_pfnCallBack = new AsyncCallback(OnDataReceived);
        // A fresh packet per receive gives each read its own buffer and StringBuilder.
        SocketPacket theSocPkt = new SocketPacket();
        theSocPkt.thisSocket = m_clientSocket;
        // Start listening to the data asynchronously
        m_result = m_clientSocket.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, m_pfnCallBack, theSocPkt);
      } // try
      catch (SocketException se)
      {
        LastError = se.Message;
      }
    } // WaitForData

    public void OnDataReceived(IAsyncResult asyn)
    {
      try
      {
        SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
        int iRx = theSockId.thisSocket.EndReceive(asyn);
        // UTF-8 yields at most one char per byte, so iRx + 1 slots suffice; 10 bytes read need at
        // most 10 of 11 slots.
        char[] chars = new char[iRx + 1];
        System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
        int charLen = d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
        // Only the decoded characters, so no null character from the unused slots is kept.
        System.String szData = new System.String(chars, 0, charLen);
        // Text containing ETX is appended to RxMessage; no further receive is started here.
        if (szData.Contains(ETX.ToString()))
          RxMessage += szData;
        else
        {
          EasyIntegrator.clientLog.log("Incomplete message recieved in the dll. Attempting to read the rest.");
          theSockId.sb.Append(szData);
          ReadRestOfData(theSockId);
        }
      }
      catch (ObjectDisposedException)
      {
        LastError = "\nOnDataReceived: Socket has been closed\n";
      }
      catch (SocketException se)
      {
        LastError = se.Message;
      }
    }

    /// <summary>
    /// Recurses with a 500 ms receive timeout, appending each ASCII-decoded chunk to state.sb until
    /// the text contains ETX, which then replaces RxMessage. A zero-byte read means the peer closed
    /// its side, and whatever was gathered becomes RxMessage. A timeout or other failure is logged
    /// and closes the socket if it is still connected, leaving RxMessage unchanged.
    /// </summary>
    private void ReadRestOfData(SocketPacket state)
    {
      string content = string.Empty;
      System.Net.Sockets.Socket handler = state.thisSocket;

      try
      {
        handler.ReceiveTimeout = 500;
        byte[] tempbuffer = new byte[state.dataBuffer.Length];
        int bytesRead = handler.Receive(tempbuffer, 0, tempbuffer.Length, 0);
        if(bytesRead <= 0)
        {
            // no more data.
            RxMessage = state.sb.ToString();
            return;
        }
        // Append the data to the existing string buffer.
        state.sb.Append(Encoding.ASCII.GetString(tempbuffer, 0, bytesRead));

        content = state.sb.ToString();
        if (content.Contains(ETX.ToString()))
        {
          // have all the data, message complete.
          RxMessage = content;
          return;
        }
        // trying to read more...
        ReadRestOfData(state);
      }
      catch (System.Net.Sockets.SocketException ex)
      {
        // Log or handle exception.
        EasyIntegrator.clientLog.log("SocketException in ReadRestOfData: " + ex.Message);
        if (handler != null && handler.Connected)
          handler.Close();
      }
      catch (Exception ex)
      {
        // Log or handle exception.
        EasyIntegrator.clientLog.log("Error reading rest of data: " + ex.Message);

        if (handler != null && handler.Connected)
          handler.Close();
      }
    }


    private void UpdateControls(bool connected)
    {
      isConnected = connected;
    }

    /// <summary>
    /// Unlike CloseSocket, this also resets isConnected; with no socket it does nothing.
    /// </summary>
    internal void Disconnect()
    {
      if (m_clientSocket != null)
      {
        m_clientSocket.Close();
        m_clientSocket = null;
        UpdateControls(false);
      }
    }

    private void Clear()
    {
      RxMessage = "";
    }
  }
}
