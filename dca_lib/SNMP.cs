/*
 * Builds an SNMP version 1 GetRequest or GetNextRequest for one OID by hand in BER encoding, sends
 * it over UDP to port 161, and returns the raw reply buffer. getnextMIB reads the OID back out of
 * such a reply as dotted text, which can be passed to get again as mibstring. Both methods expect
 * every BER length to fit in one byte and use fixed offsets rather than general parsing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dca_lib
{
    class SNMP
    {
        public SNMP()
        {
        }

        /// <summary>
        /// A request of "get" sends a GetRequest (tag 160), and any other text sends a
        /// GetNextRequest (161). mibstring must be dotted integers beginning with 1.3, because
        /// those two arcs are replaced below by one fixed byte.
        /// </summary>
        public byte[] get(string request, string host, string community, string mibstring)
        {

            byte[] snmpin = new byte[1024];
            byte[] snmpout = new byte[1024];
            int length;
            int comlen = community.Length;
            string[] mib = mibstring.Split('.');
            int miblen = mib.Length;
            int i = 0;
            int z = 0;
            int x;

            // Encodes each arc in base 128 with the high bit set on all but the last byte, and
            // counts the extra bytes into miblen, so miblen ends as the total encoded byte count.
            // Example: 300 becomes 130, 44.
            for (x = 0; x < mib.Length; x++)
            {
                i = Convert.ToInt32(mib[x]);
                if (i > 16383)
                {
                    // Three-byte form; arcs above 2,097,151 make Convert.ToByte overflow.
                    snmpout[z] = Convert.ToByte(128 + (i / 16384));
                    snmpout[z + 1] = Convert.ToByte(128 + (i / 128 % 128));
                    snmpout[z + 2] = Convert.ToByte(i % 128);
                    z += 3;
                    miblen += 2;
                }
                else if (i > 127)
                {
                    snmpout[z] = Convert.ToByte(128 + (i / 128));
                    snmpout[z + 1] = Convert.ToByte(i - ((i / 128) * 128));
                    z += 2;
                    miblen++;
                }
                else
                {
                    snmpout[z] = Convert.ToByte(i);
                    z++;
                }
            }
            z = 0;

            // For nine one-byte arcs and a six-character community, miblen is 9 and length is
            // 29+6+9-1 = 43, the whole message; the outer SEQUENCE length byte is then 41.
            length = 29 + comlen + miblen - 1;

            snmpin[z++] = 48;
            snmpin[z++] = Convert.ToByte(length - 2);// to lengthe
            snmpin[z++] = 2; // Intiger | 02 01 00 INTEGER: 0
            snmpin[z++] = 1;
            snmpin[z++] = 0;
            snmpin[z++] = 4; // octet String | 04 06 70 75 62 6C 69 63 OCTET STRING: public
            snmpin[z++] = Convert.ToByte(comlen);
            byte[] combytes = Encoding.ASCII.GetBytes(community);

            for (x = 0; x < combytes.Length; x++)
            {
                snmpin[z++] = combytes[x];
            }

            if (request == "get")
            {
                snmpin[z++] = 160;  // GETMIBVALUE 	    | a0 1c 
            }
            else
            {
                snmpin[z++] = 161;  // GETNEXTMIBVALUE   | a1 1c 
            }
            // The PDU content length; with miblen 9 it is 28: request ID 6, error status 3, error
            // index 3, and variable list 16.
            snmpin[z++] = Convert.ToByte(20 + miblen - 1);
            // Request ID is the value 1, written as a four-byte integer.
            snmpin[z++] = 2; // Intiger | 02 04 53 95 96 20 INTEGER: 5565885
            snmpin[z++] = 4;
            snmpin[z++] = 0; //2 RequestID
            snmpin[z++] = 0;
            snmpin[z++] = 0;
            snmpin[z++] = 1;
            snmpin[z++] = 2; // Intiger | 02 01 00 INTEGER: 0
            snmpin[z++] = 1;
            snmpin[z++] = 0;
            snmpin[z++] = 2; // Intiger | 02 01 00 INTEGER: 0
            snmpin[z++] = 1;
            snmpin[z++] = 0;
            // Outer list length, then the single variable binding's length: OID tag, length and
            // content plus the two-byte NULL.
            snmpin[z++] = 48; // OID list of what we want 30 0f 30 0d
            snmpin[z++] = Convert.ToByte(6 + miblen - 1);
            snmpin[z++] = 48;
            snmpin[z++] = Convert.ToByte(6 + miblen - 1 - 2);
            snmpin[z++] = 6;  // Objecttype (OID) | 06 08 2B 06 01 02 01 01 01 03 OID: 1.3.6.1.2.1.1.1.3(sysDescr.3)
            snmpin[z++] = Convert.ToByte(miblen - 1);
            // The first two arcs 1 and 3 combined into one byte as BER requires (40×1+3).
            snmpin[z++] = 43;
            // Starting at 2 skips the bytes that encoded the leading 1 and 3 in snmpout.
            for (x = 2; x < miblen; x++)
            {
                snmpin[z++] = snmpout[x];
            }
            // A request carries a NULL as the value placeholder for each OID.
            snmpin[z++] = 5;  // NULL type 05 00 NULL
            snmpin[z++] = 0;

            // Send Packet to Network
            using Socket newsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Receive waits up to 5000 ms before throwing a SocketException.
            newsock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);
            // Uses the first address the name resolves to.
            IPEndPoint iep = new IPEndPoint(Dns.Resolve(host).AddressList[0], 161);
            EndPoint ep = (EndPoint)iep;
            // Sends only the first length bytes of the 1024-byte buffer.
            newsock.SendTo(snmpin, length, SocketFlags.None, iep);
            try
            {
                // The reply overwrites the start of the same buffer, so any bytes past the reply's
                // end still hold request data.
                newsock.ReceiveFrom(snmpin, ref ep);
            }
            catch (SocketException e2)
            {
                // we didn't get an answer to our snmp request
                snmpin[0] = 255;
            }

            // On timeout the first byte is 255, which a reply starting with the SEQUENCE tag 48
            // cannot have, so a caller can test snmpin[0].
            return snmpin;
        }

        /// <summary>
        /// Returns "1.3" followed by the arcs of the first OID in the reply, or just "1.3" when the
        /// buffer is too short.
        /// </summary>
        public string getnextMIB(byte[] mibin)

        {
            string outmib = "1.3";
            if (mibin == null || mibin.Length < 7)
                return outmib;
            // Community length byte, in the same place as in the request.
            int comlen = mibin[6];
            // The count of 17 lands on the OID length byte only if the reply's request ID uses
            // three bytes in all and every length is one byte: PDU tag and length, 3 request-ID
            // bytes, 3 error-status bytes, 3 error-index bytes, two SEQUENCE tag/length pairs, and
            // the OID tag.
            int mmlen = 6 + comlen + 17;
            if (mmlen >= mibin.Length)
                return outmib;
            // Minus one leaves out the combined 1.3 byte, and the +2 skips both that byte and the
            // length byte.
            int miblen = mibin[mmlen] - 1;
            mmlen += 2;
            int end = Math.Min(mmlen + miblen, mibin.Length);
            for (int x = mmlen; x < end; x++)
            {
                int c = Convert.ToInt16(mibin[x]);
                // A byte above 128 is joined with the next byte as a two-byte arc, e.g. 130, 44
                // gives 2×128+44 = 300.
                if (c > 128 && x + 1 < mibin.Length)
                {
                    c = ((c - 128) * 128 + Convert.ToInt16(mibin[x + 1]));
                    x++;
                }
                outmib = outmib + "." + c.ToString();
            }
            return outmib;
        }



    }
}
