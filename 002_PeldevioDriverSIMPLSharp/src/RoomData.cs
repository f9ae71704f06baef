/*
 * Tracks which gateway status endpoints one named room has subscribed, decides whether the room
 * counts as ready, and owns an optional LPEC connection. Subscribe methods send the request
 * through the gateway client; turning a subscription off clears its flag at once, while turning it
 * on leaves the flag for a caller to set through the matching property. Each property setter goes
 * through UpdateSubscription, which recomputes Ready on a change to true, and Ready reports every
 * true assignment to the topology callback. A listening room needs only Product and Volume, while
 * a non-listening room also needs the seven endpoints in listenerServices.
 */
using System;
using System.Collections.Generic;
using Crestron.PeldevioAPI;
using Crestron.SimplSharp;

namespace PeldevioDriverSIMPLSharp
{
	public class RoomData
	{
		private Crestron.PeldevioAPI.GatewayClient gwClient;
		private static string productEP = "Product";
		private static string volumeEP = "Volume";
		private static string transportEP = "Transport";

		private static string metadataEP = "Metadata";

		private static string queueEP = "Queue";

		private static string sourcesEP = "Sources";

		private static string pinsEP = "Pins";

		private static string seekEP = "Seek";

		private static string servicesEP = "Services";

		/// <summary>
		/// Supplied by the owner and invoked from the Ready setter each time Ready is assigned
		/// true, including repeated true assignments.
		/// </summary>
		private Action CheckIfTopologyIsReady;

		private bool ready = false;
		public bool Ready
		{
			get{ return ready; }
			private set
			{
				ready = value;
				if (ready) 
				{
					Tools.log?.Print("All subscriptions for room <" + name + "> are ready");
					CheckIfTopologyIsReady();
				}
			}
		}
		private bool productSubscribed = false;
		private bool volumeSubscribed = false;
		private bool transportSubscribed = false;
		private bool metadataSubscribed = false;
		private bool queueSubscribed = false;
		private bool sourcesSubscribed = false;
		public int pinSubscribeAttempt = 0;
		private bool pinsSubscribed = false;
		private bool seekSubscribed = false;
		private bool servicesSubscribed = false;

		/// <summary>
		/// Shared by all nine Subscribed setters, with newState being the setter's value. The flag
		/// is stored before the listener check, so a listener-only endpoint reported on a listening
		/// room stays true even though the error path skips recomputing Ready.
		/// </summary>
		private void UpdateSubscription(ref bool currentState, ref bool newState, string service)
		{
			if (currentState == newState)
			{
				Tools.log?.Print("No change in " + service + " subscription for room " + name);
				return;
			}

			currentState = newState;

			if (currentState)
			{
				if (isListener && listenerServices.Contains(service))
				{
					Tools.log?.Print("ERROR: " + service + " subscribed for listening room " + name);
					return;
				}

				Tools.log?.Print(service + " subscription successful for room " + name + "");
				// Only a change to true recomputes readiness; a closed subscription leaves Ready
				// as it was.
				Ready = CheckIfRoomIsReady();
			}
			else
			{
				Tools.log?.Print(service + " subscription closed for room " + name);
			}
		}

		public bool ProductSubscribed
		{
			get{ return productSubscribed; }
			set
			{
				UpdateSubscription(ref productSubscribed, ref value, productEP);
			}
		}
		public void ProductSubscribe(bool subscribe)
		{
			// Convert.ToInt16 sends 1 to subscribe and 0 to unsubscribe; every Subscribe method
			// below follows this pattern.
			gwClient.GetProductStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				ProductSubscribed = false;
		}

		public bool VolumeSubscribed
		{
			get{ return volumeSubscribed; }
			set
			{
				UpdateSubscription(ref volumeSubscribed, ref value, volumeEP);
			}
		}
		public void VolumeSubscribe(bool subscribe)
		{
			gwClient.GetVolumeStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				VolumeSubscribed = false;
		}

		public bool TransportSubscribed
		{
			get{ return transportSubscribed; }
			set
			{
				UpdateSubscription(ref transportSubscribed, ref value, transportEP);
			}
		}
		public void TransportSubscribe(bool subscribe)
		{
			gwClient.GetTransportStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				TransportSubscribed = false;
		}

		public bool MetadataSubscribed
		{
			get{ return metadataSubscribed; }
			set
			{
				UpdateSubscription(ref metadataSubscribed, ref value, metadataEP);
			}
		}
		public void MetadataSubscribe(bool subscribe)
		{
			gwClient.GetMetadataStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				MetadataSubscribed = false;
		}

		public bool QueueSubscribed
		{
			get{ return queueSubscribed; }
			set
			{
				UpdateSubscription(ref queueSubscribed, ref value, queueEP);
			}
		}
		public void QueueSubscribe(bool subscribe)
		{
			gwClient.GetQueueStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				QueueSubscribed = false;
		}

		public bool SourcesSubscribed
		{
			get{ return sourcesSubscribed; }
			set
			{
				UpdateSubscription(ref sourcesSubscribed, ref value, sourcesEP);
			}
		}
		public void SourcesSubscribe(bool subscribe)
		{
			gwClient.GetSourcesStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				SourcesSubscribed = false;
		}

		public bool PinsSubscribed
		{
			get{ return pinsSubscribed; }
			set
			{
				UpdateSubscription(ref pinsSubscribed, ref value, pinsEP);
			}
		}
		public void PinsSubscribe(bool subscribe)
		{
			gwClient.GetPinsStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				PinsSubscribed = false;
		}

		public bool SeekSubscribed
		{
			get{ return seekSubscribed; }
			set
			{
				UpdateSubscription(ref seekSubscribed, ref value, seekEP);
			}
		}
		public void SeekSubscribe(bool subscribe)
		{
			gwClient.GetSeekStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				SeekSubscribed = false;
		}

		public bool ServicesSubscribed
		{
			get{ return servicesSubscribed; }
			set
			{
				UpdateSubscription(ref servicesSubscribed, ref value, servicesEP);
			}
		}
		public void ServicesSubscribe(bool subscribe)
		{
			gwClient.GetServicesStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
			if (!subscribe)
				ServicesSubscribed = false;
		}

		public readonly string name;
		/// <summary>
		/// Starts true, so constructing a listening room makes SetRoomListeningState return without
		/// extra subscriptions, while constructing a non-listening room subscribes the seven
		/// listener endpoints.
		/// </summary>
		private bool isListener = true;
		public readonly bool isKustomZone;
		public LpecClient lpecClient { get; set; }
		/// <summary>
		/// Holds the seven endpoints that only a non-listening room subscribes; UpdateSubscription
		/// rejects them for a listening room.
		/// </summary>
		private List<string> listenerServices = new List<string>{transportEP, metadataEP, queueEP, sourcesEP, pinsEP, seekEP, servicesEP};
		// Constructor
		public RoomData(GatewayClient gwClient, string name, bool isListener, bool isKustomZone, Action CheckIfTopologyIsReady)
		{
			Tools.log?.Print("Creating room: "+name);
			this.name = name;
			this.isKustomZone = isKustomZone;
			this.gwClient = gwClient;
			this.CheckIfTopologyIsReady = CheckIfTopologyIsReady;
			// Runs before Product and Volume are requested, so for a non-listening room the seven
			// extra requests go out first.
			SetRoomListeningState(isListener);
			ProductSubscribe(true);
			VolumeSubscribe(true);
		}

		public bool SetRoomListeningState(bool isListener)
		{
			if (this.isListener == isListener)
			{
				Tools.log?.Print("No change in listening state for room <" + name + "> -- current listening state: " + isListener.ToString());
				return false;
			}

			Tools.log?.Print("Updating listening state for room <" + name + "> -- new listening state: " + isListener.ToString());
			this.isListener = isListener;
			if (isListener)
			{
				// The extra endpoints are dropped only when all nine flags are set; otherwise
				// nothing is unsubscribed and any partly subscribed endpoints stay as they are.
				if(NonListeningRoomReady())
				{
					Tools.log?.Print("Room <" + name + "> is a listener and subscribed to non-listener updates. Unsubscribing...");
					ListenerEndpointsSubscribe(false);
				}
				else
				{
					Tools.log?.Print("Room <" + name + "> a listener and not subscribed to updates.");
				}
			}
			else
			{
				Tools.log?.Print("Room <" + name + "> subscribing to non-listener updates");
				ListenerEndpointsSubscribe(true);
			}
			// Re-evaluated for the new state without calling CheckIfTopologyIsReady; the topology
			// update that changed the state checks the topology itself once every room is set.
			ready = CheckIfRoomIsReady();
			return true;
		}

		public void ListenerEndpointsSubscribe(bool subscribe)
		{
			TransportSubscribe(subscribe);
            MetadataSubscribe(subscribe);
            QueueSubscribe(subscribe);
            SourcesSubscribe(subscribe);
            PinsSubscribe(subscribe);
            ServicesSubscribe(subscribe);
            SeekSubscribe(subscribe);
		}

		public bool CheckIfRoomIsReady()
		{
			// A full nine-endpoint subscription also counts as ready for a listening room, because
			// NonListeningRoomReady ignores isListener.
			return ListeningRoomReady() || NonListeningRoomReady();
		}
		public bool ListeningRoomReady()
		{
			return (isListener && ProductSubscribed && VolumeSubscribed);
		}
		public bool NonListeningRoomReady()
		{
			return ProductSubscribed && VolumeSubscribed && TransportSubscribed && MetadataSubscribed && QueueSubscribed && SourcesSubscribed && PinsSubscribed && SeekSubscribed && ServicesSubscribed;
		}

		~RoomData()
		{
			// Disconnects the LPEC client when the room object is finalized.
			this.lpecClient?.Disconnect();
		}

		public void ConnectLpec(string ipAddress)
		{
			// Kustom zones get no LPEC client; SendLpec refuses them as well.
			if (isKustomZone)
				return;

			// A connected client is reused; a client that exists but is not connected is replaced
			// by a new one.
			if (lpecClient != null && lpecClient.Connected())
			{
				Tools.log?.Print("LPEC connection already estabilished for room <" + name + ">");
				return;
			}

			lpecClient = new LpecClient(name, ipAddress);
			// Client logging is enabled only when the shared Tools log exists.
			if (Tools.log != null)
				lpecClient.EnableLogging();
			lpecClient.Connect();			
		}

		public void DisconnectLpec()
		{
			lpecClient?.Disconnect();
		}

		public void SendLpec(string command)
		{
			if (isKustomZone)
			{
				Tools.log?.Print("ERROR: Attempted to send LPEC command to a Kustom zone - not possible");
				return;
			}			
			// Commands are sent only over an existing, connected client; otherwise they are logged
			// and dropped.
			if (lpecClient == null || !lpecClient.Connected())
			{
				Tools.log?.Print("ERROR: Attempted to send LPEC command when connection is not active");
				return;
			}
			lpecClient?.Send(command);
		}
	}
}
