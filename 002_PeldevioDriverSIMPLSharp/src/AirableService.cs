using System;
using System.Linq;
using Crestron.PeldevioAPI;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeldevioDriverSIMPLSharp
{
	/// <summary>
	/// Drives the Airable radio service for every control point, routing gateway responses to the
	/// right control point by comparing session tags. The browse and search sessions are separate
	/// so that a search never overwrites the browse list.
	/// </summary>
	public class AirableService
	{
		private GatewayClient gwClient;
		private const string airable = "Airable";
		/// <summary>
		/// This flag is shared by every control point, so a search in progress on one blocks search
		/// requests from all others until its results arrive.
		/// </summary>
		private bool loadingSearchPage = false;

		/// <summary>
        /// Reload the airable root containers from the peldevio gateway
        /// </summary>
        private void LoadContainers(string cpId)
        {
            // Asks for the first 20 root containers of the service; the response is handled by
            // ContainersReceived because its class is "md.airable".
            Tools.log?.PrintCP(cpId, airable, "Loading airable containers to control point...");
            // Get browse media session and generated request id
            string tag = CPHub.Airable.GetBrowseTag(cpId);
            string reqId = Tools.session.GetId(tag);
            // Send browse media request to gateway
            gwClient.MediaBrowse(tag, reqId, CPHub.Airable.GetServiceId(cpId), 0, CPHub.Airable.MaxLines);
        }

		/// <summary>
		/// A match response is only expected on the search session; a match tagged with the browse
		/// session is logged as an error.
		/// </summary>
		private void MatchReceived(JObject matchObj, string tag)
        {
            for (var i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                if (CPHub.Airable.IsModuleLinked(cpId))
                {
                    if (CPHub.Airable.GetBrowseTag(cpId) == tag)
                    {
                        MatchBrowseReceived();
                    }
                    else if (CPHub.Airable.GetSearchTag(cpId) == tag)
                    {
                        MatchSearchReceived(cpId, matchObj);
                    }
                }
            }
        }

		/// <summary>
		/// Calls the browse received function for each active control point
		/// </summary>
		private void BrowseReceived(JObject browseObj, string tag)
        {
			// Loop control points
            for (var i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                // See if browse is used by module
                if(CPHub.Airable.IsModuleLinked(cpId))
                {
                    // Call browse receive function depending on tag
                    if(CPHub.Airable.GetBrowseTag(cpId) == tag)
                    {
                        BrowseBrowseReceived(cpId, browseObj);
                    }
                    else if(CPHub.Airable.GetSearchTag(cpId) == tag)
                    {
                        BrowseSearchReceived(cpId, browseObj);
                    }
                }
            }
        }

		/// <summary>
        /// Handles airable browse responses
        /// </summary>
        private void BrowseBrowseReceived(string cpId, JObject browseObj)
        {
			// Get browse media object type. This correspons to the class of the
			// item being browsed.
			string @class = (string)browseObj["data"]["class"];
			// Parse items children
			JToken children = browseObj["data"]["children"];
			// Get number of items
			int count = (int)browseObj["data"]["count"];

			// Perform action dependingo on items class
			switch(@class)
			{
				// Root level of the service: replaces the container list and selects the first
				// container.
				case "md.airable":
					// Handle container received. The first container's own browse response
					// clears the loading flag that selecting it set.
					ContainersReceived(cpId, count, children);
					return;
				// A container page. The total item count is stored only while the module is
				// polling, and it drives the page count used by NextPage.
				case "md.container.airable":
					if(CPHub.Airable.IsPolling(cpId))
					{
						// Gateway responded to polling request
						CPHub.AirableBrowse.ListSetTotal(cpId, 
						(int)browseObj["data"]["total"]);
					}
					// Handle items received
					ItemsReceived(cpId, (int)browseObj["data"]["index"], 
						count, children);
					break;
				default:
                    Tools.log?.PrintCP(cpId, airable, "Unknown class received" +
                    " from browse request");
					break;
			}
			
			// Set page loading to false so that another page can be requested
            CPHub.AirableBrowse.SetPageLoading(cpId, false);
        }

		private void MatchBrowseReceived()
        {
            Tools.log?.Print(airable, "ERROR: received match response for main " +
            "airable session");
        }

		/// <summary>
		/// Loads containers received from gateway into control module
		/// </summary>
        public void ContainersReceived(string cpId, int count, JToken containers)
        {
            Tools.log?.PrintCP(cpId, airable, "Receveived data for " + count + 
            " airable containers");
            // Set number of airable containers
			CPHub.AirableBrowse.ContainersInitialize(cpId, count);
			// Set airable container ids and names
            for (var i = 0; i < count; i++)
            {
				// Indexing assumes children holds at least count entries; fewer entries would fail
				// here.
				JToken container = containers[i];
				CPHub.AirableBrowse.SetContainer(cpId, 
					(string)container["id"],
					HttpUtility.HtmlEncode((string)container["name"]), i);
            }
			Tools.log?.PrintCP(cpId, airable, "Finished setting airable containers");
			// Automatically select first container from list
			ContainerSelect(cpId, 0);
        }

		/// <summary>
		/// Loads items received from gateway into control module
		/// </summary>
		public void ItemsReceived(string cpId, int index, int count, JToken items)
		{
			Tools.log?.PrintCP(cpId, airable, "Receveived data for " + count + 
				" airable items starting at index: " + index);

			// Set number of airable items received
			CPHub.AirableBrowse.SetPageSize(cpId, count);

			// Set airable item ids and names
            for (var i = 0; i < count; i++)
            {
				JToken item = items[i];
				// item values are stored in temporary strings. They are only 
				// assigned to the control module if they are present in the 
				// JSON object.
                string desc = "";
                string artUri = "";
                bool favStatus = false;
                if (item["isFavourite"] != null)
                {
                    favStatus = (bool)item["isFavourite"];
                }
                if (item["description"] != null)
                {
                    desc = (string)item["description"];
                }
                if (item["art_uri"] != null)
                {
                    artUri = (string)item["art_uri"];
                }

				CPHub.AirableBrowse.SetListItem(cpId,
					(string)item["id"], 
					(string)item["class"], 
					HttpUtility.HtmlEncode((string)item["name"]), 
                    HttpUtility.HtmlEncode(desc), artUri, favStatus, 
					// Index is calculated as such as Airable provides a paging 
					// mechanism to allow for large list browsing
					(index % CPHub.Airable.MaxLines) + i);
				// Start from 0 and progressively increase page size for items 
				// set
				CPHub.AirableBrowse.SetPageSize(cpId, i + 1);
            }
			Tools.log?.PrintCP(cpId, airable, "Finished setting received airable" +
			 " items");
		}

		/// <summary>
		/// Handles selection of airable container
		/// Changes active airable container
		/// </summary>
		public void ContainerSelect(string cpId, int containerIndex)
		{
			// Selecting a container while a page is loading is ignored rather than queued, which
			// avoids two responses overwriting one list.
			if (CPHub.AirableBrowse.GetPageLoading(cpId))
			{
				Tools.log?.PrintCP(cpId, airable, "Browse page load in progress" +
				 ". Ignoring previous page request");
				return;
			}
			// Set before the request so a second selection is rejected until BrowseBrowseReceived
			// clears it.
			CPHub.AirableBrowse.SetPageLoading(cpId, true);
			Tools.log?.PrintCP(cpId, airable, "New container selected. " +
			 "Initializing new active container...");

			// Get id of selected airable container
			string id = CPHub.AirableBrowse.GetContainerId(cpId, containerIndex);
			
			// Reset airable container
			CPHub.AirableBrowse.ListClear(cpId);
			// Highlight airable selected container
			CPHub.AirableBrowse.HighlightContainer(cpId, containerIndex);
			// Initialize airable container
			CPHub.AirableBrowse.ListInitialize(cpId, id);

			// Send browse request to peldevio gateway
			ContainerBrowse(cpId, id, 0);
		}

		/// <summary>
		/// Handles selection of previous page request
		/// </summary>
		public void PrevPage(string cpId)
		{
			// Check if paging is available
			if(!BrowsePagingAvailable(cpId))
			{
				// BrowsePagingAvailable has already logged the reason. When it returns true it
				// also sets the loading flag, which is cleared below when no page is requested.
				return;
			}

			// Get current and max pages
			int currentPage = CPHub.AirableBrowse.GetCurrentPage(cpId);
			// Check if first page is not being shown
			if(currentPage > 0)
			{
				Tools.log?.PrintCP(cpId, airable, "Getting previous page...");
				// Send browse request to gateway
				BrowseChangePage(cpId, currentPage, 
					CPHub.AirableBrowse.GetMaxPage(cpId), -1);
			}
			else
			{
				Tools.log?.PrintCP(cpId, airable, "First airable page currently" +
				 " active. Can't go back a page");
				CPHub.AirableBrowse.SetPageLoading(cpId, false);
			}
		}

		/// <summary>
		/// Handles selection of next page request
		/// </summary>
		public void NextPage(string cpId)
		{
			// Check if paging is available
			if(!BrowsePagingAvailable(cpId))
			{
				return;
			}

			// Get current and max pages
			int currentPage = CPHub.AirableBrowse.GetCurrentPage(cpId);
			int maxPage = CPHub.AirableBrowse.GetMaxPage(cpId);
			// Check if last page is not being shown
			if(currentPage < maxPage)
			{
				Tools.log?.PrintCP(cpId, airable, "Getting next page...");
				// Send browse request to gateway
				BrowseChangePage(cpId, currentPage, maxPage, 1);
			}
			else
			{
				Tools.log?.PrintCP(cpId, airable, "Last airable page currently" +
				 " active. Can't go forward a page");
				CPHub.AirableBrowse.SetPageLoading(cpId, false);
			}
		}

		/// <summary>
		/// Direction is +1 or -1. Page info and the prev and next availability flags are updated
		/// before the response arrives. For example, going from page 1 to page 0 with maxPage 3
		/// disables prev and enables next.
		/// </summary>
		public void BrowseChangePage(string cpId, int currentPage,
		 int maxPage, int direction)
		{
			// Change current page
			currentPage += direction;
			// Update page info
			CPHub.AirableBrowse.UpdatePageInfo(cpId, currentPage);
			CPHub.AirableBrowse.SetPrevPageAvailable(cpId, currentPage > 0);
			CPHub.AirableBrowse.SetNextPageAvailable(cpId, currentPage < maxPage);
			// Send browse request to gateway giving direction
			ContainerBrowse(cpId, CPHub.AirableBrowse.GetActiveContainerId(cpId), 
				currentPage);
		}

		/// <summary>
		/// Returns true only when a container is active and no page is loading, and it marks a page
		/// as loading as a side effect. Callers must issue a request afterwards, or clear the flag.
		/// </summary>
		public bool BrowsePagingAvailable(string cpId)
		{
			if(!CPHub.AirableBrowse.IsContainerActive(cpId))
			{
				Tools.log?.PrintCP(cpId, airable, "No airable container is " +
				  "active. Ignoring next page request");
			}
			else if(CPHub.AirableBrowse.GetPageLoading(cpId))
			{
				Tools.log?.PrintCP(cpId, airable, "Page load in progress" +
				 ". Ignoring next page request");
			}
			// Ignore next page request when browsing the airable container or
			// if a previous page load request is in progress
			else
			{
				CPHub.AirableBrowse.SetPageLoading(cpId, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles the browse containers request
		/// </summary>
		public void ContainerBrowse(string cpId, string containerId, int page)
		{
			Tools.log?.PrintCP(cpId, airable, "Browsing for airable items...");

			// Reset airable container
			CPHub.AirableBrowse.ListClear(cpId);

			// Get browse media session and generated request id
			// This session is passed as an argument in the JSON message being 
			// sent to the Peldevio gateway's IP. The request id is generated as a 
			// simple id incrementer.
            string tag = CPHub.Airable.GetBrowseTag(cpId);
            string reqId = Tools.session.GetId(tag);

			// Set starting index value of request depending on page to load
			// 20 items are loaded at a time
			int startingIndex = page * CPHub.Airable.MaxLines;
			// Send browse media request to gateway
			gwClient.MediaBrowse(tag, reqId, containerId, startingIndex, CPHub.Airable.MaxLines);
		}

		/// <summary>
		/// Handles selection of items
		/// Directs user to browse a container
		/// Selects stations
		/// </summary>
		public void ItemSelect(string cpId, int itemIndex)
		{
            // Get class of selected item
            string @class = CPHub.AirableBrowse.GetItemClass(cpId, itemIndex);
            // Get id of selected item
            string id = CPHub.AirableBrowse.GetItemId(cpId, itemIndex);

            // Get browse media session and generated request id. 
            // This session is passed as an argument in the JSON message 
            // being 
            // sent to the Peldevio gateway's IP. The request id is generated as 
            // a 
            // simple id incrementer.
            string tag = CPHub.Airable.GetBrowseTag(cpId);
            // The request id is taken even when the item is a container and paging turns out to be
            // unavailable.
            string reqId = Tools.session.GetId(tag);

            // Check if item is actually a container
			if(@class == "md.container.airable")
			{
				// Check if paging is available
				if(!BrowsePagingAvailable(cpId))
				{
					return;
				}

				// Reset browse page
				CPHub.AirableBrowse.ListClear(cpId);
				// Initialize browse page
				CPHub.AirableBrowse.ListInitialize(cpId, id);

				// Request browse of child items
				gwClient.MediaBrowse(tag, reqId, id, 0, CPHub.Airable.MaxLines);
			}
			else
			{
				// Get selected room
				string room = CPHub.GetSelectedRoom(cpId);
				// Play station now on selected room
				gwClient.RoomSelect(tag, reqId, room, id, "now");
			}
		}

		public AirableService(GatewayClient gwClient)
        {
            this.gwClient = gwClient;
        }

		/// <summary>
		/// Update Airable module with latest information from gateway
		/// </summary>
		public void Update(string cpId, string serviceId, bool roomChanged)
		{
			// If module is already active and current room hasn't changed, just 
			// exit
			// This means the driver hasn't changed a room
			if(!roomChanged && CPHub.Airable.IsActive(cpId))
			{
				return;
			}
			// Reset Airable status on control point
			CPHub.Airable.Reset(cpId);
			// Set service id provided by Peldevio gateway
			CPHub.Airable.ServiceInitialize(cpId, serviceId);
			CPHub.Airable.SetActive(cpId, true);

            // Check if media browse session is linked to module
            CheckAirableSessionsActive(cpId);
        }

        /// <summary>
        /// Check if media browse session exists and get active airable 
        /// containers if 
        /// it does, else refresh browse session
        /// </summary>
        private void CheckAirableSessionsActive(string cpId)
        {
            // If both sessions exist, load containers. Else refresh sessions
            if(CheckTags(cpId))
            {
                LoadContainers(cpId);
            }
            else
            {
                // Get session tag of current airable client
                string tag = CPHub.Airable.GetBrowseTag(cpId);
                string tag2 = CPHub.Airable.GetSearchTag(cpId);

                // Create browse media session if it doesn't exist
                if(!Tools.session.ContainsTag(tag))
                {
                    Tools.log?.PrintCP(cpId, airable, "Airable main session not" +
                    " yet created. Creating...");
                    // Call media/session/create with session tag. The session 
                    // refresh functions detects that the session doesn't 
                    // exist, and sends the create session request
                    gwClient.SessionCreate(tag);
                }
                if(!Tools.session.ContainsTag(tag2))
                {
                    Tools.log?.PrintCP(cpId, airable, "Airable search session" +
                    " not yet created. Creating...");
                    // Call media/session/create with session tag. The session 
                    // refresh functions detects that the session doesn't 
                    // exist, and sends the create session request
                    gwClient.SessionCreate(tag2);
                }
            }
        }

		/// <summary>
		/// Disable airable module
		/// </summary>
		public void Disable(string cpId)
		{
			CPHub.Airable.Reset(cpId);
			CPHub.Airable.SetAvailable(cpId, false);
			CPHub.Airable.SetActive(cpId, false);
		}

		/// <summary>
		/// Clears the selected room before disabling, so the next Update reinitializes the module
		/// from scratch.
		/// </summary>
		public void Reset(string cpId)
		{
			CPHub.Airable.SetSelectedRoom(cpId, "");
			Disable(cpId);
		}

		/// <summary>
		/// Either session can be created last, so both branches recheck that both tags exist and
		/// load containers only when the pair is complete.
		/// </summary>
		private void SessionCreated(JObject sessionObj, string tag)
		{
			// Loop control points
            for (var i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                if (CPHub.Airable.IsModuleLinked(cpId))
                {
					// Check sesison tag
					if(CPHub.Airable.GetBrowseTag(cpId) == tag)
					{
                        Tools.log?.PrintCP(cpId, airable, "Received session id" +
                        " for main airable sesion: " + 
						(string)sessionObj["session"]);
						// Pass session JSON object to class to be stored. Pass 
						// type of session as a string
						Tools.session.StoreSessionInfo(sessionObj);
                        if(Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) &&
                        Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
                        {
						    // Get active airable managers
						    LoadContainers(cpId);
                        }
					}
                    else if(CPHub.Airable.GetSearchTag(cpId) == tag)
					{
                        Tools.log?.PrintCP(cpId, airable, "Received session id" +
                        " for search airable sesion: " + 
						(string)sessionObj["session"]);
						// Pass session JSON object to class to be stored. Pass 
						// type of session as a string
						Tools.session.StoreSessionInfo(sessionObj);
                        if(Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) &&
                            Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
                        {
						    // Get active airable managers
						    LoadContainers(cpId);
                        }
					}
                }
            }
		}

		/// <summary>
        /// Check agains airable session tag
        /// </summary>
        private bool CheckTags(string cpId)
        {
            if(Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) &&
            Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
            {
                return true;
            }
            return false;
        }

		/// <summary>
        /// Handles response from gateway for media related requests
		/// Sorts response depending on source module
		/// </summary>
        public void Received(JObject incoming, string requestPath, string tag)
        {
            // Dispatches on the request path. Favourite responses are only logged and change no
            // state.
            switch(requestPath)
            {
                case "/session/create":
                    SessionCreated(incoming, tag);
                    break;
                case "/media/browse":
                    BrowseReceived(incoming, tag);
                    break;
                case "/media/match":
                    MatchReceived(incoming, tag);
                    break;
                case "/media/favourite":
                    Tools.log?.Print(airable, "/media/favourite response" +
                    " received");
                    break;
                default:
                    Tools.log?.Print(airable, "Received airable communication" +
                    " with no defined action: " + incoming.ToString(Formatting.None));
                    break;
            }
        }

		public void ActionPlayNow(string cpId)
        {
			// Get browse media session and generated request id. This session
			// is passed as an argument in the JSON message being sent to the
			// Peldevio gateway's IP. The request id is generated as a simple id 
			// incrementer.
            string tag = "crestron";
            // Uses the fixed "crestron" tag rather than a browse session tag, so the id comes from
            // that tag's counter.
            string reqId = Tools.session.GetId(tag);
			// Select actions item and play it on selected room
            gwClient.RoomSelect(tag, reqId, CPHub.GetSelectedRoom(cpId),
            CPHub.AirableActions.GetItemId(cpId), "now");
        }

        /// <summary>
        /// The new favourite state is applied locally before the gateway request is sent and is not
        /// rolled back if the request fails. The type decides whether the browse list or the search
        /// list is updated.
        /// </summary>
        public void ActionFavouriteToggle(string cpId)
        {
            // Get action item id
            string id = CPHub.AirableActions.GetItemId(cpId);
            // Get new favourite status
            bool favStatus = !CPHub.AirableActions.GetItemFavouriteStatus(cpId);
            // Set new fav status on driver
            CPHub.AirableActions.SetItemFavouriteStatus(cpId, favStatus);
            // Get item type
            string type = CPHub.AirableActions.GetItemType(cpId);
            // Get item index
            int index = CPHub.AirableActions.GetItemIndex(cpId);
            // Check which type of item is being changed
            if(type == "item")
            {
                // Set new fav status on control interface
                CPHub.AirableBrowse.SetItemFavouriteStatus(cpId, index, favStatus);
            }
            else if(type == "search")
            {
                // Set new fav status on control interface
                CPHub.AirableSearch.SetFavouriteStatus(cpId, index, favStatus);
            }
            // Send fav request
            gwClient.MediaFavourite("crestron", 
            Tools.MainId, id, favStatus);
        }

        public void ActionSetToPin(string cpId, int pinIndex)
        {
            // Get action item id
            string id = CPHub.AirableActions.GetItemId(cpId);
            // Set pin to selected room
            string room = CPHub.GetSelectedRoom(cpId);
            // Pin numbers sent to the gateway start at 1 while pinIndex starts at 0, so index 0
            // becomes pin 1.
            gwClient.SetPin("crestron", 
            Tools.MainId, room, pinIndex + 1, id);
        }

        private void BrowseSearchReceived(string cpId, JObject browseObj)
        {
			// Parse items children
            JToken children = browseObj["data"]["children"];
            // Get number of items
            int count = (int)browseObj["data"]["count"];
            // Handle items
            SearchResultsReceived(cpId, (int)browseObj["data"]["index"], count, children);
        }

        private void MatchSearchReceived(string cpId, JObject matchObj)
        {
			// Parse items children
            JToken children = matchObj["data"]["children"];
            // Get number of matches
            int count = (int)matchObj["data"]["count"];
			// Get start index of matches
            int index = (int)matchObj["data"]["index"];
            // Handle items
            SearchResultsReceived(cpId, index, count, children);
        }

        /// <summary>
        /// The result count is set to index + count, covering every slot up to the end of this
        /// page. For example, index 20 with count 5 gives 25 results.
        /// </summary>
        public void SearchResultsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, airable, "Receveived search data for " + count + 
            " airable items starting at index: " + index);

            // Set number of airable items received
            CPHub.AirableSearch.SetNumberOfResults(cpId, index + count);

            // Set airable item ids and names
            for (var i = 0; i < count; i++)
            {
                JToken item = items[i];
                // item values are stored in temporary strings. They are only 
                // assigned to the control module if they are present in the 
                // JSON object.
                string desc = "";
                string artUri = "";
                bool favStatus = false;
                if(item["isFavourite"] != null)
                {
                    favStatus = (bool)item["isFavourite"];
                }
                if(item["description"] != null)
                {
                    desc = (string)item["description"];
                }
                if(item["art_uri"] != null)
                {
                    artUri = (string)item["art_uri"];
                }

                CPHub.AirableSearch.SetResult(cpId,
                (string)item["id"], 
                (string)item["class"], 
                HttpUtility.HtmlEncode((string)item["name"]), 
                HttpUtility.HtmlEncode(desc), artUri, favStatus, 
                // Index is just indexed the same has items received
                index + i);
            }
            Tools.log?.PrintCP(cpId, airable, "Finished setting received airable" +
            " items");
            // Allow another search page to be requested
            loadingSearchPage = false;
        }

        public void Search(string cpId, string searchArg)
        {
            // An empty search string is rejected before the lock is taken, so it cannot block
            // later searches.
            if (searchArg.Length == 0)
            {
                Tools.log?.PrintCP(cpId, airable, "Search argument is empty." +
                " Ignoring search request");
                return;
            }

			if(loadingSearchPage)
			{
                Tools.log?.PrintCP(cpId, airable, "Search load in progress" +
                ". Ignoring search request");
                return;			
			}
			loadingSearchPage = true;

            Tools.log?.PrintCP(cpId, airable, "Airable search: " + searchArg);

			// Reset search page
			CPHub.AirableSearch.ResultsClear(cpId);
			// Initialize search page
			CPHub.AirableSearch.ResultsInitialize(cpId);

            // Get service id
            string serviceId = CPHub.Airable.GetServiceId(cpId);

            // Get media session tag and request id
            string tag = CPHub.Airable.GetSearchTag(cpId);
            string reqId = Tools.session.GetId(tag);

            // Request search of child items
            gwClient.MediaMatch(tag, reqId, serviceId, "audio.stations", searchArg, 
            0, CPHub.Airable.MaxLines);
        }

        public void SearchSelect(string cpId, int searchIndex)
        {
            // Get class of selected item
            string @class = CPHub.AirableSearch.GetClass(cpId, searchIndex);
			// Get session tag and request id
            string tag = CPHub.Airable.GetSearchTag(cpId);
            string id = CPHub.AirableSearch.GetId(cpId, searchIndex);
            string reqId = Tools.session.GetId(tag);

			// Opening a container from the search results browses on the search session, so its
			// children come back through BrowseSearchReceived into the search list.
			if(@class == "md.container.airable")
			{
				if(loadingSearchPage)
				{
					Tools.log?.PrintCP(cpId, airable, "Search load in progress" +
					 ". Ignoring search request request");
					return;
				}
				loadingSearchPage = true;

				// Reset search page
				CPHub.AirableSearch.ResultsClear(cpId);
				// Initialize search page
				CPHub.AirableSearch.ResultsInitialize(cpId);

				// Request browse of child items
				gwClient.MediaBrowse(tag, reqId, id, 0, CPHub.Airable.MaxLines);
			}
			else if(@class == "md.station.airable")
			{
				// Get selected room
				string room = CPHub.GetSelectedRoom(cpId);
				// Play station now on selected room
				gwClient.RoomSelect(tag, reqId, room, id, "now");
			}
        }
	}
}
