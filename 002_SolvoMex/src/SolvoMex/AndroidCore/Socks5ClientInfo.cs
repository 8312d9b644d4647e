/*
 * Reads the destination of a proxied connection from a SOCKS5 client handshake or from a
 * Shadowsocks address header. The host goes into ConnectAddress or IpAddress, and the port into
 * ConnectPort. For SOCKS5 it also writes both replies: a no-authentication method choice, then a
 * success reply echoing the requested address. Any mismatch, short read or exception yields false,
 * and by then the method reply may already have been written.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;

namespace SolvoMex.AndroidCore
{
    class Socks5ClientInfo
    {
        public enum ClientType
        {
            Socks5 = 1, Shadowsocks = 2
        }

        /// <summary>
        /// Set only for domain-name requests; IPv4 requests set IpAddress instead and leave this
        /// empty.
        /// </summary>
        public string ConnectAddress = "";
        /// <summary>
        /// The four network-order bytes are packed by BitConverter, so the numeric value depends on
        /// machine endianness.
        /// </summary>
        public uint IpAddress;
        public ushort ConnectPort;
        public bool Load(ClientType type, Stream inputStream, Stream outputStream)
        {
            if (type == ClientType.Socks5)
            {
                try
                {
                    // ReadByte returns -1 at end of stream, which also fails this check.
                    int c = inputStream.ReadByte(); /* Version */
                    if (c != 0x05)
                    {
                        return false;
                    }
                    // A -1 here makes the array allocation throw, which the catch turns into
                    // false.
                    int verify_count = inputStream.ReadByte(); //Verification Method Count                    
                    byte[] methods = new byte[verify_count];
                    if (inputStream.Read(methods, 0, methods.Length) != methods.Length)
                    {
                        return false;
                    }
                    // Method 0x00 is chosen whatever the client offered; the list is read only to
                    // consume it.
                    byte[] feedback = new byte[] { 0x05, 0x00 };//Always no verification.
                    outputStream.Write(feedback, 0, feedback.Length);
                    outputStream.Flush();

                    //Version(0x05),Command(0x01),Reserved(0x00),AddressType
                    c = inputStream.ReadByte(); //Version
                    if (c != 0x05)
                    {
                        return false;
                    }
                    int cmd = inputStream.ReadByte();//Command
                    // Only CONNECT (0x01) is accepted.
                    if (cmd != 0x01)
                    {
                        return false;
                    }
                    if (inputStream.ReadByte() != 0x00) //Reserved
                    {
                        return false;
                    }
                    // The reply starts with version, success status and reserved byte; the address
                    // type, address and port are appended below.
                    List<byte> list = new List<byte>() { 0x05, 0x00, 0x00 };
                    int type_did = inputStream.ReadByte();

                    if (type_did == 0x01) // IP V4 address
                    {
                        byte[] socks5_ip = new byte[4];
                        // If this Read returns fewer than four bytes, the method returns false.
                        if (inputStream.Read(socks5_ip, 0, socks5_ip.Length) != socks5_ip.Length)
                        {
                            return false;
                        }
                        IPAddress address = new IPAddress(socks5_ip);
                        IpAddress = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                        list.Add(0x01);
                        list.AddRange(socks5_ip);
                    }
                    else if (type_did == 0x03)  // DOMAINNAME
                    {
                        int len = inputStream.ReadByte(); ; //Domain Name Length
                        byte[] domainname = new byte[len];
                        if (inputStream.Read(domainname, 0, domainname.Length) != domainname.Length)
                        {
                            return false;
                        }
                        // Kept in its received case, unlike the Shadowsocks branch.
                        ConnectAddress = System.Text.Encoding.ASCII.GetString(domainname);
                        list.Add(0x03);
                        list.Add((byte)len);
                        list.AddRange(domainname);
                    }
                    else
                    {
                        return false;
                    }

                    byte[] socks5_port = new byte[2];
                    if (inputStream.Read(socks5_port, 0, socks5_port.Length) != socks5_port.Length)
                    {
                        return false;
                    }
                    // The port arrives big-endian; on a little-endian machine, bytes 0x01,0xBB
                    // reversed give 443.
                    Array.Reverse(socks5_port);
                    ConnectPort = BitConverter.ToUInt16(socks5_port, 0);
                    list.AddRange(socks5_port);
                    // The success reply is sent only once the whole request has parsed; an earlier
                    // false leaves only the method reply on the wire.
                    outputStream.Write(list.ToArray(), 0, list.Count);                   
                    outputStream.Flush();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else if (type == ClientType.Shadowsocks)
            {
                try
                {                    
                    // This header has no version, command or reply bytes; it starts directly with
                    // the address type, and nothing is written to outputStream.
                    int type_did = inputStream.ReadByte();
                    if (type_did == 0x03) // DOMAINNAME
                    {
                        int len = inputStream.ReadByte(); ; //Domain Name Length
                        byte[] domainname = new byte[len];
                        if (inputStream.Read(domainname, 0, domainname.Length) != domainname.Length)
                        {
                            return false;
                        }
                        // Lowercased here, so later lookups see one case.
                        ConnectAddress = Encoding.ASCII.GetString(domainname).ToLower();
                    }
                    else if (type_did == 0x01) // IP V4 address
                    {
                        byte[] socks5_ip = new byte[4];
                        if (inputStream.Read(socks5_ip, 0, socks5_ip.Length) != socks5_ip.Length)
                        {
                            return false;
                        }
                        IPAddress address = new IPAddress(socks5_ip);
                        IpAddress = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                    }
                    else
                    {
                        return false;
                    }

                    byte[] socks5_port = new byte[2];
                    if (inputStream.Read(socks5_port, 0, socks5_port.Length) != socks5_port.Length)
                    {
                        return false;
                    }
                    Array.Reverse(socks5_port);
                    ConnectPort = BitConverter.ToUInt16(socks5_port, 0);                    
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                // Any other ClientType value, such as one cast from an integer, is rejected.
                return false;
            }            
        }
    }
}
