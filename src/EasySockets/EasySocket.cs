/*
 * Connects over IPv4 TCP and starts a background thread that reads until the feed ends, a socket
 * error occurs or onData returns false, and then closes the socket. Received bytes pass through
 * one stateful decoder and are split on newlines. The text after the last newline is carried into
 * the next read.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Utils;

namespace EasySockets
{
  /*
    TCP client of a feed: hands each line that the feed sends, as one packet, to onData on a background thread.
  */
  public class EasySocket
  {
    /// <summary>
    /// Each Connect replaces this socket, so Close only reaches the most recent connection.
    /// </summary>
    private Socket socket;

    public void Connect(string ip, string port, Func<string, Socket, bool> onData)
    {
      socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      socket.Connect(ip, int.Parse(port));
      new Thread(() => Receive(socket, onData)) { IsBackground = true }.Start();
    }

    public void Close()
    {
      socket?.Close();
    }

    private static void Receive(Socket socket, Func<string, Socket, bool> onData)
    {
      byte[] buffer = new byte[8192];
      char[] chars = new char[Encoding.Default.GetMaxCharCount(buffer.Length)];
      Decoder decoder = Encoding.Default.GetDecoder();
      string pending = "";
      try
      {
        int read;
        while ((read = socket.Receive(buffer)) > 0)
        {
          // For example, reads of "a\nb" and then "c\n" deliver "a" and then "bc". After a closing
          // newline, the last piece is empty and becomes the pending text.
          string[] packets = (pending + new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0))).Split('\n');
          pending = packets[packets.Length - 1];
          for (int i = 0; i < packets.Length - 1; i++)
          {
            string packet = packets[i].TrimEnd('\r');
            // Empty lines, including a bare "\r\n", are skipped.
            if (packet.Length > 0 && !onData(packet, socket)) return;
          }
        }
      }
      catch (SocketException ex)
      {
        LSAdapterLoggerByDate.Instance.log("EasySocket.cs:Receive. " + ex.Message, ConsoleColor.Red);
      }
      catch (ObjectDisposedException)
      {
        // Closed by Close().
      }
      finally
      {
        socket.Close();
      }
    }
  }
}
