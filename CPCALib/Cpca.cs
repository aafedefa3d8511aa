/*
 * Talks to a device by sending one request datagram over UDP and waiting for one reply, each time
 * on a fresh UdpClient from getEndPoint. Single-value getters call getSingleData or
 * getSingleData2, which leave the first returned attribute's bytes in the shared valueData field
 * for the getter to decode. fetchData and fetchCPData page through lists with
 * getSupervisorServiceModeList, passing back the continuation from each reply, and collect
 * elements into the public ArrayList fields. Results live in instance fields, so calls on one
 * instance overwrite each other's data.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CPCALib
{
	public class Cpca
	{
		UdpClient client;
		/// <summary>
		/// Passed by ref to every Receive, which overwrites it with the sender's address.
		/// </summary>
		IPEndPoint senderEP;
		OperationResult localOperationResult;
		EchoPacket sendPkt;
		String remoteIP;
		int remotePort;
		int conTimeout;
		byte[] recvData;
		/// <summary>
		/// Holds the last single-attribute value; it is reset to empty at each get, so read it only
		/// after a true return.
		/// </summary>
		byte[] valueData;
		public ArrayList serviceModeCounterList;
		public ArrayList serviceModeListComPart;
		//constructor
		public Cpca(string ipAddress, int port, int timeOut)
		{
			int localPort = 49999;
			senderEP = new IPEndPoint(IPAddress.Any, localPort);
			remoteIP = ipAddress;
			remotePort = port;
			conTimeout = timeOut;
		}

		/// <summary>
		/// Each request gets its own UdpClient with address reuse, the constructor timeout in
		/// milliseconds for send and receive, and Connect, so Send needs no endpoint and only
		/// replies from that host are received; callers dispose it.
		/// </summary>
		protected UdpClient getEndPoint()
		{
			try
			{
				client = new UdpClient();
				client.ExclusiveAddressUse = false;
				client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				client.Client.SendTimeout = conTimeout;
				client.Client.ReceiveTimeout = conTimeout;
				client.Connect(this.remoteIP, this.remotePort);
			}
			catch (Exception)
			{
				throw;
			}
			return client;
		}



		/// <summary>
		/// Sends custom ECHO code and message to Cpca v2.0 API over UDP protocol. Establishes connection, transmits message and code and returns results back.
		/// </summary>
		/// <param name="opcode">ECHO code to be sent to Cpca v2 API.</param>
		/// <param name="message">ECHO message to be sent to Cpca v2 API.</param>
		/// <returns>Result of the echo request.</returns>
		public OperationResult getEcho(int opcode, String message)
		{
			try
			{
				using UdpClient udpClient = getEndPoint();

				localOperationResult = new OperationResult();

				// Opcode and message length become four hex digits and then two bytes, so opcode 1
				// is sent as 00 01; the length counts characters, not encoded bytes.
				String ecomand_string = opcode.ToString("X4");
				int messageLength = message.Length;
				String messageLengthStr = messageLength.ToString("X4");

				sendPkt = new EchoPacket();
				sendPkt.optcode = HexToBytes(ecomand_string);
				sendPkt.paralen = HexToBytes(messageLengthStr);
				sendPkt.echomsg = message;
				udpClient.Send(sendPkt.Serialize(), sendPkt.Serialize().Length);
				// Receive blocks until a datagram arrives or the timeout throws SocketException,
				// which propagates to the caller.
				byte[] recData = udpClient.Receive(ref senderEP);

				localOperationResult.outparam.DeSerialize(recData);
				localOperationResult.status = localOperationResult.outparam.status;
			}
			catch (Exception)
			{
				throw;
			}
			return localOperationResult;

		}


		/// <summary>
		/// Sends a get request with no option and decodes the reply with flagAdd 2, leaving the
		/// first object's first attribute value in valueData. Timeouts and decode errors are logged
		/// to the console and turned into false.
		/// </summary>
		protected bool getSingleData(int[] attributeList, long[] objectList)
		{

			valueData = new byte[0];

			try
			{
				InParamGet2 getInParam = null;
				OutParamGet2 getOutParam = new OutParamGet2();
				ObjAttribListInfo2 getObjAttribListInfo = null;
				AttribInfo2 getAttribInfo = null;

				getInParam = new InParamGet2();
				getInParam.objectList = objectList;
				getInParam.attributeList = attributeList;
				getInParam.setNone();

				using UdpClient udpClient = getEndPoint();
				udpClient.Send(getInParam.serialize(), getInParam.serialize().Length);
				recvData = udpClient.Receive(ref senderEP);


				getOutParam.flagAdd = 2;
				getOutParam.DeSerialize(recvData);
				getObjAttribListInfo = getOutParam.list[0];
				getAttribInfo = getObjAttribListInfo.list[0];
				getAttribInfo.flagAdd = 2;
				valueData = (byte[])getAttribInfo.value;


			}
			catch (Exception e)
			{
				Console.WriteLine("GetSingle: {0}", e.Message);
				return false;
			}
			return true;

		}



		/// <summary>
		/// Same as getSingleData except that the reply decoder gets flagAdd 1.
		/// </summary>
		protected bool getSingleData2(int[] attributeList, long[] objectList)
		{

			valueData = new byte[0];

			try
			{
				InParamGet2 getInParam = null;
				OutParamGet2 getOutParam = new OutParamGet2();
				ObjAttribListInfo2 getObjAttribListInfo = null;
				AttribInfo2 getAttribInfo = null;

				getInParam = new InParamGet2();
				getInParam.objectList = objectList;
				getInParam.attributeList = attributeList;
				getInParam.setNone();

				using UdpClient udpClient = getEndPoint();
				udpClient.Send(getInParam.serialize(), getInParam.serialize().Length);
				recvData = udpClient.Receive(ref senderEP);


				getOutParam.flagAdd = 1;
				getOutParam.DeSerialize(recvData);
				getObjAttribListInfo = getOutParam.list[0];
				getAttribInfo = getObjAttribListInfo.list[0];
				valueData = (byte[])getAttribInfo.value;


			}
			catch (Exception e)
			{
				Console.WriteLine("GetSingle: {0}", e.Message);
				return false;
			}
			return true;

		}





		/// <summary>
		/// Uses the platform default encoding, unlike the UTF-8 getters below; returns an empty
		/// string when the request fails.
		/// </summary>
		public String getSerialNumber()
		{

			int[] attributes = { 1071 };
			long[] objects = { 101 };
			if (getSingleData2(attributes, objects))
			{

				return System.Text.Encoding.Default.GetString(valueData);

			}
			else
			{
				return "";

			}
		}




		/// <summary>
		/// These getters each ask object 101 for one attribute and return an empty string on
		/// failure; all but getSpecification decode the bytes as UTF-8.
		/// </summary>
		public String getModel()
		{
			int[] attributes = { 1056 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}


		/// <summary>
		/// Returns the raw value as uppercase hex, so bytes 0A 1F give "0A1F".
		/// </summary>
		public String getSpecification()
		{
			int[] attributes = { 1082 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return ByteArrayToHexString(valueData);
			}
			else
			{
				return "";
			}
		}


		public String getLocation()
		{
			int[] attributes = { 1039 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}


		public String getName()
		{
			int[] attributes = { 1035 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}

		public String getSeriesName()
		{
			int[] attributes = { 1083 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}

		public String getSystemManager()
		{
			int[] attributes = { 1017 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}

		public String getSystemManagerContactInfo()
		{
			int[] attributes = { 1018 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}


		public String getSystemManagerMailAddress()
		{
			int[] attributes = { 1052 };
			long[] objects = { 101 };
			if (getSingleData(attributes, objects))
			{
				return System.Text.Encoding.UTF8.GetString(valueData);
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Sends one list-element request and copies the decoded reply's status into the result.
		/// Errors are only logged, so the caller receives the result as it stood at the failure,
		/// not null, and must judge success by status.
		/// </summary>
		private OperationResult getListElement(InParamGetListElement inParamL)
		{
			OperationResult localOperationResult = new OperationResult();

			try
			{
				inParamL.setNone();
				using UdpClient udpClient = getEndPoint();
				udpClient.Send(inParamL.serialize(), inParamL.serialize().Length);
				byte[] recvData = udpClient.Receive(ref senderEP);
				localOperationResult.outparam2.DeSerialize(recvData);
				localOperationResult.status = localOperationResult.outparam2.status;


				return localOperationResult;
			}
			catch (Exception e)
			{
				Console.WriteLine("GetListElement: {0}", e.Message);
			}

			return localOperationResult;
		}


		/// <summary>
		/// Requests one object and attribute from element 0 with the given continuation and mode.
		/// </summary>
		private OperationResult getSupervisorServiceModeList(int continuation, short mode, long Obj, int attr)
		{

			OperationResult result = null;

			InParamGetListElement listElementParam = new InParamGetListElement();
			listElementParam.Object = Obj;
			listElementParam.attribute = attr;
			listElementParam.continuation = continuation;
			listElementParam.mode = mode;
			listElementParam.start = 0;

			try
			{
				result = getListElement(listElementParam);
			}
			catch (Exception)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Reads only the first page for object 0x259, attribute 0x86D, and returns its first
		/// element, or null when no result came back.
		/// </summary>
		public MarkerColorantInfo SingleMarkerCInfo()
		{
			MarkerColorantInfo[] getSingleMarkerCInfo = null;
			OperationResult result = getSupervisorServiceModeList(0, 1, 0x259, 0x86D);
			if (result != null)
			{
				OutParamGetListElement getOutParamSingleMCInfo = result.outparam2;
				getSingleMarkerCInfo = (MarkerColorantInfo[])getOutParamSingleMCInfo.list;
			}
			return getSingleMarkerCInfo?[0];

		}
		/// <summary>
		/// Same request, returning the whole first page; no continuation is followed.
		/// </summary>
		public MarkerColorantInfo[] MultipleMarkerCInfo()
		{

			MarkerColorantInfo[] getMultipleMarkerCInfo = null;
			OperationResult result = getSupervisorServiceModeList(0, 1, 0x259, 0x86D);
			if (result != null)
			{
				OutParamGetListElement getOutParamMultipleMCInfo = result.outparam2;
				getMultipleMarkerCInfo = (MarkerColorantInfo[])getOutParamMultipleMCInfo.list;
			}
			return getMultipleMarkerCInfo;
		}

		/// <summary>
		/// Pages through the list for object 0x65, attribute 0x440: mode 1 and continuation 0
		/// first, then mode 3 with the continuation from each status 0x1D reply, until status 1.
		/// Pairs go into serviceModeCounterList, recreated on the first page. Returns the element
		/// count, 0 if the first reply's total is zero, 61 for status 2, and 1 for other statuses,
		/// a null result or more elements than the total.
		/// </summary>
		public int fetchData()
		{
			OperationResult localOperationResult = null;
			int status = 0;
			int Total = 0;
			int NumbOfReceivedElem = 0;
			IdUlong[] resultListCounter = null;

			bool endFlag = false;
			int bContinuation = 0;
			short bRequestMode = 1;

			while (endFlag == false)
			{

				localOperationResult = getSupervisorServiceModeList(bContinuation, bRequestMode, 0x65, 0x440);
				//There was no errors in fetching the Operation Result
				if (localOperationResult != null)
				{
					status = localOperationResult.status;
					if (status == 1)
					{
						OutParamGetListElement getOutParamListEle = localOperationResult.outparam2;
						resultListCounter = (IdUlong[])getOutParamListEle.list;
						endFlag = true;
					}
					//Means not the Last request  
					else
						if (status == 0x1d)
					{
						OutParamGetListElement gOutParam = localOperationResult.outparam2;
						resultListCounter = (IdUlong[])gOutParam.list;
						bContinuation = gOutParam.continuation;
						bRequestMode = 3;
					}
					//no data available
					else
							if (status == 0x2) { return 61; }
					else
					{ return 1; }



				}
				else
				{
					return 1;
				}

				OutParamGetListElement outParamListElem = localOperationResult.outparam2;

				if (outParamListElem.total == 0)
				{

					break;
				}
				int listLength = resultListCounter.Length;


				// Total comes from the first page only; with total 10 and pages of 6 and 6, the
				// second page raises the count to 12 and returns 1 after the first six were
				// already stored.
				if (NumbOfReceivedElem == 0)
				{
					Total = outParamListElem.total;

					serviceModeCounterList = new ArrayList();

				}

				NumbOfReceivedElem += listLength;
				if (NumbOfReceivedElem > Total) { return 1; }

				//Add to the Data Structure all Elements received
				for (int i = 0; i < listLength; i++)
				{

					PPIdUlong pp = new PPIdUlong(resultListCounter[i].id, resultListCounter[i].value);

					this.serviceModeCounterList.Add(pp);
				}

			}// Main While loop

			return NumbOfReceivedElem; /**< Return Normally */
		}

		/// <summary>
		/// Turns bytes into uppercase hex, two digits per byte, so 01 0A gives "010A"; the other
		/// classes parse this with HexNumber to read big-endian fields.
		/// </summary>
		public static string ByteArrayToHexString(byte[] arr)
		{
			var sb = new StringBuilder(arr.Length * 2);
			var hex = "0123456789ABCDEF";
			foreach (var b in arr)
			{
				sb.Append(hex[b >> 4]);
				sb.Append(hex[b & 0xF]);
			}
			return sb.ToString();
		}


		/// <summary>
		/// Converts the two characters at each even index, so "0001" gives 00 01; it takes no 0x
		/// prefix, and an odd length makes Substring throw.
		/// </summary>
		private static byte[] HexToBytes(string hex)
		{
			return Enumerable.Range(0, hex.Length)
						 .Where(x => x % 2 == 0)
						 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
						 .ToArray();
		}

		/// <summary>
		/// Same paging and return codes as fetchData, for object 0x65, attribute 0xF2, storing
		/// ComponentPart elements in serviceModeListComPart.
		/// </summary>
		public int fetchCPData()
		{
			OperationResult localOperationResult = null;
			int status = 0;
			int Total = 0;
			int NumbOfReceivedElem = 0;
			ComponentPart[] resultList = null;
			bool endFlag = false;
			int bContinuation = 0;
			Int16 bRequestMode = 1;

			while (endFlag == false)
			{


				localOperationResult = getSupervisorServiceModeList(bContinuation, bRequestMode, 0x65, 0xF2);
				//There was no errors in fetching the Operation Result
				if (localOperationResult != null)
				{
					status = localOperationResult.status;
					if (status == 1)
					{
						OutParamGetListElement getOutParamListEle = localOperationResult.outparam2;
						resultList = (ComponentPart[])getOutParamListEle.list;
						endFlag = true;
					}
					//Means Not last request  
					else
						if (status == 0x1d)
					{

						OutParamGetListElement gOutParam = localOperationResult.outparam2;
						resultList = (ComponentPart[])gOutParam.list;
						bContinuation = gOutParam.continuation;
						bRequestMode = 3;
					}
					//no data available
					else
							if (status == 0x2) { return 61; }
					else
					{
						return 1;
					}

				}
				else
				{
					return 1;
				}

				OutParamGetListElement outParamListElem = localOperationResult.outparam2;

				if (outParamListElem.total == 0)
				{
					break;
				}
				int listLength = resultList.Length;

				// The null check and the first-page check both create a new list, so every call
				// starts it afresh and drops earlier results.
				if (serviceModeListComPart == null)
				{
					Total = outParamListElem.total;
					serviceModeListComPart = new ArrayList();
				}
				if (NumbOfReceivedElem == 0)
				{
					Total = outParamListElem.total;
					serviceModeListComPart = new ArrayList();
				}
				NumbOfReceivedElem += listLength;
				if (NumbOfReceivedElem > Total) { return 1; }



				//Add to the Data Structure all Elements received
				for (int i = 0; i < listLength; i++)
				{
					ComponentPart cp = resultList[i];
					this.serviceModeListComPart.Add(cp);
				}

			}// Main While loop

			return NumbOfReceivedElem; /**< Return Normally */
		}

	}
}
