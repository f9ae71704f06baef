/*
 * Runs a music-service front end for each control point through the gateway client. For each
 * control point it keeps four gateway sessions (tabs, browse, collection and search), each known
 * by a tag from CPHub.Tidal. It creates any that are missing, and once the session store holds all
 * four tags it requests the tab list. Gateway replies enter through Received, which routes them by
 * request path; each handler then loops over every linked control point and acts for each one
 * whose session tag equals the reply's tag, filling CPHub's browse, collection, search or tab
 * state. User actions (tab choice, container navigation, paging, search, play, favourite, pin)
 * send requests, and the per-module page-loading flag is set before a request and cleared when its
 * reply is handled, so requests made meanwhile are dropped. Play, favourite and pin go out under
 * the fixed crestron tag, not under one of the four per-control-point tags.
 */
using Crestron.PeldevioAPI;
using Crestron.SimplSharp.Net;
using PeldevioDriverSIMPLSharp.ServiceModules;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldevioDriverSIMPLSharp
{
    /// <summary>
    /// Holds no per-control-point state of its own: everything lives in CPHub modules and
    /// Tools.session, keyed by cpId, so one instance serves every control point.
    /// </summary>
    public class TidalService
    {
        /// <summary>
        /// Gateway used for every outgoing request; it is set once by the constructor and not
        /// replaced here. Each request carries a tag, and routing replies depends on Received being
        /// given that same tag back.
        /// </summary>
        GatewayClient gwClient;
        /// <summary>
        /// Log category passed to PrintCP and Print throughout this class.
        /// </summary>
        const string tidal = "Tidal";
        /// <summary>
        /// Maps a tab container class to the list class that MediaList needs to reload it.
        /// BrowseContainerReturn uses it to tell a tab root, which is re-listed, from an ordinary
        /// container, which is re-browsed. Only the genres tab is mapped, with the same list class
        /// that Genres passes to LoadTab.
        /// </summary>
        readonly Dictionary<string, string> TabClasses = new Dictionary<string, string>()
        {
            { "md.tidal.genres", "audio.genre" }
        };

        public TidalService(GatewayClient gwClient) => this.gwClient = gwClient;

        #region EnableReset

        /// <summary>
        /// Brings the service up for one control point. When the room is unchanged and the module
        /// is already active, it returns at once, so repeated calls cost nothing; a room change
        /// forces a full restart even when active. Reset runs before ServiceInitialize and
        /// SetActive, so the new service id and active flag are written onto a cleared module.
        /// </summary>
        public void Update(string cpId, string serviceId, bool roomChanged)
        {
            if (!roomChanged && CPHub.Tidal.IsActive(cpId))
                return;

            CPHub.Tidal.Reset(cpId);
            CPHub.Tidal.ServiceInitialize(cpId, serviceId);
            CPHub.Tidal.SetActive(cpId, true);
            // Either loads the tabs at once, when all sessions exist, or asks for the missing
            // ones; in the second case SessionCreated loads the tabs when the last session reply
            // arrives.
            CheckTidalSessionsActive(cpId);
        }

        /// <summary>
        /// Each of the four sessions is requested only if the store lacks its tag, so sessions
        /// already stored are reused rather than created again. The requests are independent and
        /// their replies may come back in any order.
        /// </summary>
        void CheckTidalSessionsActive(string cpId)
        {
            // All four already present means no create reply will arrive to trigger LoadTabs, so
            // the tabs must be requested here or they would never load.
            if (CheckTags(cpId))
            {
                LoadTabs(cpId);
                return;
            }

            /* TAB SESSION */
            var tabsTag = CPHub.Tidal.GetTabsTag(cpId);
            // The four tags are read once up front; each check below is independent of the others.
            var mainTag = CPHub.Tidal.GetBrowseTag(cpId);
            var collectionTag = CPHub.Tidal.GetCollectionTag(cpId);
            var searchTag = CPHub.Tidal.GetSearchTag(cpId);

            if (!Tools.session.ContainsTag(tabsTag))
            {
                Tools.log?.PrintCP(cpId, tidal, "Tabs session not yet created. Creating...");
                // The reply comes back on the /session/create path and is handled by
                // SessionCreated, which stores it.
                gwClient.SessionCreate(tabsTag);
            }

            /* MAIN SESSION */
            if (!Tools.session.ContainsTag(mainTag))
            {
                Tools.log?.PrintCP(cpId, tidal, "Browse session not yet created. Creating...");
                gwClient.SessionCreate(mainTag);
            }

            /* COLLECTION SESSION */
            if (!Tools.session.ContainsTag(collectionTag))
            {
                Tools.log?.PrintCP(cpId, tidal, "Playlist session not yet created. Creating...");
                gwClient.SessionCreate(collectionTag);
            }

            /* SEARCH SESSION */
            if (!Tools.session.ContainsTag(searchTag))
            {
                Tools.log?.PrintCP(cpId, tidal, "Search session not yet created. Creating...");
                gwClient.SessionCreate(searchTag);
            }
        }

        /// <summary>
        /// Clears the module and marks it inactive but keeps the selected room, so a later Update
        /// with roomChanged false no longer returns early and runs a full initialisation.
        /// </summary>
        public void Disable(string cpId)
        {
            CPHub.Tidal.Reset(cpId);
            CPHub.Tidal.SetActive(cpId, false);
        }

        /// <summary>
        /// Same as Disable but also clears the selected room first.
        /// </summary>
        public void Reset(string cpId)
        {
            CPHub.Tidal.SetSelectedRoom(cpId, "");
            Disable(cpId);
        }

        #endregion

        #region Received

        /// <summary>
        /// Handles a /session/create reply by comparing its tag with the four tags of every linked
        /// control point. A match stores the session info and logs the id under the matching
        /// session name. After each store, the all-sessions check decides whether tabs can now be
        /// loaded, so the tabs load on whichever reply completes the set, whatever the order of
        /// arrival.
        /// </summary>
        void SessionCreated(JObject sessionObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                // Control points whose module is not linked are skipped even when a tag would
                // match.
                if (CPHub.Tidal.IsModuleLinked(cpId))
                {

                    // A tag that matches none of tabs, browse, collection or search reaches the
                    // continue and skips the all-sessions check.
                    if (CPHub.Tidal.GetTabsTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, tidal, string.Format("Received session id for tabs sesion: {0}", (string)sessionObj["session"]));
                        // StoreSessionInfo is given the whole reply object; the session field is
                        // read here only for the log line.
                        Tools.session.StoreSessionInfo(sessionObj);
                    }
                    else if (CPHub.Tidal.GetBrowseTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, tidal, string.Format("Received session id for main sesion: {0}", (string)sessionObj["session"]));
                        Tools.session.StoreSessionInfo(sessionObj);
                    }
                    else if (CPHub.Tidal.GetCollectionTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, tidal, string.Format("Received session id for collection sesion: {0}", (string)sessionObj["session"]));
                        Tools.session.StoreSessionInfo(sessionObj);
                    }
                    else if (CPHub.Tidal.GetSearchTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, tidal, string.Format("Received session id for search sesion: {0}", (string)sessionObj["session"]));
                        Tools.session.StoreSessionInfo(sessionObj);
                    }
                    else
                        continue;

                    /* All session ids available? */
                    if (CheckTags(cpId))
                    {
                        // Example: if the search reply arrives last, the three earlier stores see
                        // CheckTags false, and only this fourth store requests the tabs.
                        LoadTabs(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// True only when the session store holds all four of this control point's tags; the
        /// &amp;&amp; chain stops at the first missing one.
        /// </summary>
        bool CheckTags(string cpId)
        {
            return Tools.session.ContainsTag(CPHub.Tidal.GetTabsTag(cpId)) &&
                Tools.session.ContainsTag(CPHub.Tidal.GetBrowseTag(cpId)) &&
                Tools.session.ContainsTag(CPHub.Tidal.GetCollectionTag(cpId)) &&
                Tools.session.ContainsTag(CPHub.Tidal.GetSearchTag(cpId));
        }

        /// <summary>
        /// Entry point for every gateway reply: requestPath selects the handler and tag identifies
        /// the control point and session it belongs to. Favourite replies are only logged, because
        /// ActionsFavouriteToggle updates local state before sending. Any other path is logged with
        /// the reply as compact JSON.
        /// </summary>
        public void Received(JObject incoming, string requestPath, string tag)
        {
            switch (requestPath)
            {
                case "/session/create":
                    SessionCreated(incoming, tag);
                    break;

                case "/media/browse":
                    BrowseReceived(incoming, tag);
                    break;

                case "/media/list":
                    ListReceived(incoming, tag);
                    break;

                case "/media/match":
                    MatchReceived(incoming, tag);
                    break;

                case "/media/favourite":
                    Tools.log?.Print(tidal, "/media/favourite response received");
                    break;

                default:
                    Tools.log?.Print(tidal, string.Format("Received communication with no defined action: {0}", incoming.ToString(Newtonsoft.Json.Formatting.None)));
                    break;
            }
        }

        /// <summary>
        /// Routes a /media/browse reply by tag: the tabs tag goes to the tab list, the browse tag
        /// to the browse page, the collection tag to the collection page, and the search tag to the
        /// search browse handler. A tag matching none of them for any linked control point is
        /// dropped without logging.
        /// </summary>
        void BrowseReceived(JObject browseObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.Tidal.IsModuleLinked(cpId))
                {
                    if (CPHub.Tidal.GetTabsTag(cpId) == tag)
                    {
                        BrowseTabsReceived(cpId, browseObj);
                    }
                    else if (CPHub.Tidal.GetBrowseTag(cpId) == tag)
                    {
                        BrowseBrowseReceived(cpId, browseObj);
                    }
                    else if (CPHub.Tidal.GetCollectionTag(cpId) == tag)
                    {
                        BrowseCollectionReceived(cpId, browseObj);
                    }
                    else if (CPHub.Tidal.GetSearchTag(cpId) == tag)
                    {
                        BrowseSearchReceived(cpId, browseObj);
                    }
                }
            }
        }

        /// <summary>
        /// Match replies are accepted only on a search tag; a match carrying any other tag is
        /// dropped.
        /// </summary>
        void MatchReceived(JObject matchObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.Tidal.IsModuleLinked(cpId))
                {
                    if (CPHub.Tidal.GetSearchTag(cpId) == tag)
                    {
                        MatchSearchReceived(cpId, matchObj);
                    }
                }
            }
        }

        /// <summary>
        /// In this class MediaList is only sent on the browse session (from LoadTab and
        /// BrowseContainerReturn), so only the browse tag is matched.
        /// </summary>
        void ListReceived(JObject listObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.Tidal.IsModuleLinked(cpId) && CPHub.Tidal.GetBrowseTag(cpId) == tag)
                {
                    ListBrowseReceived(cpId, listObj);
                }
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// The queue words are passed unchanged to RoomSelect; PlayLater sends last.
        /// </summary>
        public void ActionsPlayNow(string cpId) => ActionsPlay(cpId, "now");
        public void ActionsPlayNext(string cpId) => ActionsPlay(cpId, "next");
        public void ActionsPlayLater(string cpId) => ActionsPlay(cpId, "last");

        /// <summary>
        /// Plays the item held by the actions module in the control point's selected room. It uses
        /// the fixed crestron tag and that tag's stored session id, not one of the four tags Update
        /// creates.
        /// </summary>
        public void ActionsPlay(string cpId, string queue)
        {
            var tag = "crestron";
            var session = Tools.session.GetId(tag);
            gwClient.RoomSelect(tag, session, CPHub.GetSelectedRoom(cpId), CPHub.TidalActions.GetItemId(cpId), queue);
        }

        /// <summary>
        /// Flips the favourite flag of the item held by the actions module, updates the matching
        /// cached list entry by its source and index, then sends the new value. A null status stops
        /// the toggle before anything changes. Example: status false from source search.listitem at
        /// index 3 sets search entry 3 to true, stores true on the actions item and sends true.
        /// </summary>
        public void ActionsFavouriteToggle(string cpId)
        {
            var itemId = CPHub.TidalActions.GetItemId(cpId);
            var favourite = CPHub.TidalActions.GetItemFavouriteStatus(cpId);
            if (favourite == null)
            {
                Tools.log?.PrintCP(cpId, "Favourite status of item is null. Ignoring favourite toggle");
                return;
            }
            // Lifted negation on bool?; it is non-null here because of the check above, so the
            // .Value reads below cannot throw.
            var newFavourite = !favourite;

            var source = CPHub.TidalActions.GetItemSource(cpId);
            var index = CPHub.TidalActions.GetItemIndex(cpId);
            switch (source)
            {
                // No request is sent to the gateway for this source.
                case "browse.activelist": Tools.log?.PrintCP(cpId, "Can't favourite/unfavourite the active list of browse"); return;

                case "browse.listitem":
                case "browse.listcollection":
                    CPHub.TidalBrowse.SetListItemFavouriteStatus(cpId, index, newFavourite.Value);
                    break;

                case "collection.activelist":
                    // Passes the nullable value itself, where every other case passes .Value.
                    CPHub.TidalCollection.SetActiveListFavouriteStatus(cpId, newFavourite);
                    break;

                case "collection.listitem":
                    CPHub.TidalCollection.SetListItemFavouriteStatus(cpId, index, newFavourite.Value);
                    break;

                case "search.listitem":
                case "search.listcollection":
                    CPHub.TidalSearch.SetListItemFavouriteStatus(cpId, index, newFavourite.Value);
                    break;
            }

            // Stored after the switch, so the browse active list, which returns early, keeps its
            // status. A source not named in the switch still sends the request; only its list
            // entry is left unchanged.
            CPHub.TidalActions.SetItemFavouriteStatus(cpId, newFavourite.Value);
            // Sent under the fixed crestron tag with Tools.MainId rather than a session id looked
            // up from the store.
            gwClient.MediaFavourite("crestron", Tools.MainId, itemId, newFavourite.Value);
        }

        /// <summary>
        /// pinIndex is zero-based on entry and sent one-based: pinIndex 0 becomes pin 1. The track
        /// and room come from the actions module and the selected room at the moment of the call.
        /// </summary>
        public void ActionsSetToPin(string cpId, int pinIndex)
        {
            var trackId = CPHub.TidalActions.GetItemId(cpId);
            var room = CPHub.GetSelectedRoom(cpId);
            gwClient.SetPin("crestron", Tools.MainId, room, pinIndex + 1, trackId);
        }

        #endregion

        #region Browse

        #region ListBrowse

        /// <summary>
        /// Handles a /media/list reply on the browse session, which answers a tab load. The parent
        /// is pushed onto the browse container stack and its children become the container row. For
        /// the whatsnew, rising, playlists and mytidal tab classes, the first container is then
        /// opened at once, so its list follows without a separate selection. The genres parent is
        /// stacked under the name Genres; every other class gets an empty name.
        /// </summary>
        public void ListBrowseReceived(string cpId, JObject listObj)
        {
            string parentClass = (string)listObj["data"]["class"];
            string parentId = (string)listObj["data"]["id"];
            JToken children = listObj["data"]["children"];
            int count = children.Count();

            string name;
            switch (parentClass)
            {
                case "md.tidal.genres":
                    name = "Genres"; break;

                default: name = ""; break;
            }

            // Pushed before the row is filled, so the stack top is the parent this row belongs to;
            // BrowseContainerReturn later moves up this stack.
            CPHub.TidalBrowse.AddContainerToStack(cpId, name, parentId, parentClass);

            ContainersReceived(cpId, count, children);

            switch (parentClass)
            {
                case "md.tidal.whatsnew":
                case "md.tidal.rising":
                case "md.tidal.playlists":
                case "md.tidal.mytidal":
                    // Opens container 0 of the row just set, which sends a browse request for its
                    // first page.
                    BrowseContainerSelect(cpId, 0);
                    break;
            }

            CPHub.TidalBrowse.SetPageLoading(cpId, false);
        }

        #endregion

        #region BrowseBrowse

        /// <summary>
        /// Handles a page from the browse session. A page whose first child is a playlist fills
        /// collection rows whatever its parent class. Otherwise album and playlist containers fill
        /// collection rows, plain containers fill item rows, and a genre container opens a new
        /// level of containers. The loading flag is cleared on every path, including unknown
        /// classes.
        /// </summary>
        public void BrowseBrowseReceived(string cpId, JObject browseObj)
        {
            string parentClass = (string)browseObj["data"]["class"];
            JToken children = browseObj["data"]["children"];
            // index is the offset of this page's first child within the whole list; count is how
            // many children this page holds.
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];

            // A page of playlists is shown as collections whatever its parent class; an empty page
            // goes by its parent class.
            if (count > 0 && children[0]["class"].ToString() == "md.playlist.tidal")
            {
                // ListSetTotal is called only while IsPolling is true, here and in each branch
                // below that fills a list.
                if (CPHub.Tidal.IsPolling(cpId))
                    CPHub.TidalBrowse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                CollectionsReceived(cpId, index, count, children);
                CPHub.TidalBrowse.SetPageLoading(cpId, false);
                return;
            }

            switch (parentClass)
            {
                case "md.container.tidal.album":
                case "md.container.tidal.playlist":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.TidalBrowse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    CollectionsReceived(cpId, index, count, children);
                    break;

                case "md.container":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.TidalBrowse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    ItemsReceived(cpId, index, count, children);
                    break;

                case "md.container.tidal.genre":
                    // A genre opens a new level rather than a list: the current row is
                    // unhighlighted, return is enabled and the genre is pushed before its children
                    // replace the container row.
                    var name = (string)browseObj["data"]["name"];
                    var id = (string)browseObj["data"]["id"];
                    CPHub.TidalBrowse.UnhighlightContainers(cpId);
                    CPHub.TidalBrowse.SetContainerReturnAvailable(cpId, true);
                    CPHub.TidalBrowse.AddContainerToStack(cpId, name, id, parentClass);
                    CPHub.TidalBrowse.UpdatePreviousContainerName(cpId);
                    ContainersReceived(cpId, count, children);
                    break;

                default: Tools.log?.PrintCP(cpId, tidal, "Unknown class received from browse request"); break;
            }

            CPHub.TidalBrowse.SetPageLoading(cpId, false);
        }

        /// <summary>
        /// Replaces the container row: it is initialised to count slots, then slot i gets child i's
        /// id, display name and class. Three names are swapped for display: What's New shows as Top
        /// Albums, TIDAL Rising as Top Tracks, and Genres as Exclusive Playlists.
        /// </summary>
        public void ContainersReceived(string cpId, int count, JToken containers)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Received data for {0} tidal containers", count));
            CPHub.TidalBrowse.ContainersInitialize(cpId, count);

            for (int i = 0; i < count; i++)
            {
                var container = containers[i];

                // The name is HTML-encoded first, so the rename comparisons run on the encoded
                // text.
                var strName = HttpUtility.HtmlEncode((string)container["name"]);
                if (strName == "What's New")
                    strName = "Top Albums";
                else if (strName == "TIDAL Rising")
                    strName = "Top Tracks";
                else if (strName == "Genres")
                    strName = "Exclusive Playlists";

                CPHub.TidalBrowse.SetContainer(cpId, (string)container["id"], strName, (string)container["class"], i);
            }

            Tools.log?.PrintCP(cpId, tidal, "Finished setting tidal containers");
        }

        /// <summary>
        /// Fills collection rows in the browse list. The second line is the album artist when
        /// present, otherwise the description, otherwise empty. Text fields are HTML-encoded; the
        /// artwork URI is not. The slot is index modulo MaxLines plus i: with MaxLines 10 and a
        /// page starting at index 20, child 3 goes to slot 3.
        /// </summary>
        public void CollectionsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived data for {0} tidal collections starting at index: {1}", count, index));

            // Page size is the count actually received; for example, a last page holding 4 entries
            // sets 4.
            CPHub.TidalBrowse.SetPageSize(cpId, count);
            CPHub.TidalBrowse.SetCollectionsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];
                string strArtist = "";
                string strArtworkUri = "";
                bool favourite = false;
                // isFavourite is optional; a missing key leaves false, and the same holds for the
                // other optional fields defaulting to empty strings.
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["album_artist"] != null)
                    strArtist = (string)item["album_artist"];
                else if (item["description"] != null)
                    strArtist = (string)item["description"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalBrowse.SetListCollection(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), HttpUtility.HtmlEncode(strArtist), strArtworkUri, favourite, (index % CPHub.Tidal.MaxLines) + i);
            }

            CPHub.TidalBrowse.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, tidal, "Finished setting received tidal collections");
        }

        /// <summary>
        /// Same layout and slot formula as CollectionsReceived, but for track-like entries. The
        /// artist line is every element of the artist array joined with commas and no space, and
        /// album is a third line. Example: artist ["A","B"] becomes "A,B" before encoding.
        /// </summary>
        public void ItemsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Received data for {0} tidal items starting at index: {1}", count, index));

            CPHub.TidalBrowse.SetPageSize(cpId, count);
            CPHub.TidalBrowse.SetItemsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];
                string strArtist = "";
                string strAlbum = "";
                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["artist"] != null)
                {
                    var artists = new List<string>();
                    foreach (JToken artist in item["artist"])
                    {
                        artists.Add(artist.ToString());
                    }
                    strArtist = string.Join(",", artists);
                }
                if (item["album"] != null)
                    strAlbum = (string)item["album"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalBrowse.SetListItem(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), HttpUtility.HtmlEncode(strArtist),
                    HttpUtility.HtmlEncode(strAlbum), strArtworkUri, favourite, (index % CPHub.Tidal.MaxLines) + i);
            }

            CPHub.TidalBrowse.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, tidal, "Finished setting received tidal items");
        }

        #endregion

        /// <summary>
        /// Moves up one level of the browse stack. It is ignored while a page is loading. Otherwise
        /// it sets the flag, re-initialises the list for the container it moved up to, and reloads
        /// that container. A tab root found in TabClasses is re-listed with MediaList after a
        /// browse reset and tab-name update; anything else is browsed from page 0. Both replies
        /// clear the loading flag in their handlers.
        /// </summary>
        public void BrowseContainerReturn(string cpId)
        {
            if (CPHub.TidalBrowse.GetPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, tidal, "Browse page load in progress. Ignoring previous page request");
                return;
            }
            // Set before any stack change, so a second press during a load cannot move up twice.
            CPHub.TidalBrowse.SetPageLoading(cpId, true);

            Tools.log?.PrintCP(cpId, tidal, "Moving up through container stack...");

            TidalModule.TidalContainer prevContainer = CPHub.TidalBrowse.MoveUpBrowseStack(cpId);
            CPHub.TidalBrowse.ListInitialize(cpId, prevContainer.Id, prevContainer.Name, default(bool?));

            // In this class only ListBrowseReceived pushes a class that TabClasses contains, so
            // this branch means the level being returned to is a tab root.
            if (TabClasses.ContainsKey(prevContainer.Class))
            {
                // Reset and SetActiveTabName match what LoadTab does, so the reply is handled like
                // a fresh tab load.
                CPHub.TidalBrowse.Reset(cpId);
                CPHub.TidalBrowse.SetActiveTabName(cpId, prevContainer.Name);
                var tag = CPHub.Tidal.GetBrowseTag(cpId);
                var session = Tools.session.GetId(tag);
                gwClient.MediaList(tag, session, prevContainer.Id, TabClasses[prevContainer.Class], 0, CPHub.Tidal.MaxLines);
            }
            else
            {
                ContainerBrowse(cpId, prevContainer.Id, 0);
            }
        }
        
        /// <summary>
        /// Opens container containerIndex of the current row: it highlights the container,
        /// initialises the list with its id and name, and browses its first page. It is dropped
        /// while a page load is pending; BrowseBrowseReceived clears the flag set here.
        /// </summary>
        public void BrowseContainerSelect(string cpId, int containerIndex)
        {
            if (CPHub.TidalBrowse.GetPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, tidal, "Browse page load in progress. Ignoring previous page request");
                return;
            }
            CPHub.TidalBrowse.SetPageLoading(cpId, true);

            Tools.log?.PrintCP(cpId, tidal, "New container selected. Initializing new active container...");

            string containerName = CPHub.TidalBrowse.GetContainerName(cpId, containerIndex);
            string containerId = CPHub.TidalBrowse.GetContainerId(cpId, containerIndex);
            CPHub.TidalBrowse.HighlightContainer(cpId, containerIndex);
            CPHub.TidalBrowse.ListInitialize(cpId, containerId, containerName, default(bool?));
            

            ContainerBrowse(cpId, containerId, 0);
        }

        /// <summary>
        /// Plays the active browse container now; BrowseActivePlayLater queues it last. There is no
        /// next variant for browse.
        /// </summary>
        public void BrowseActivePlayNow(string cpId) => BrowseActivePlay(cpId, "now");

        public void BrowseActivePlayLater(string cpId) => BrowseActivePlay(cpId, "last");

        /// <summary>
        /// Unlike ActionsPlay, this sends under the browse session's tag and id.
        /// </summary>
        public void BrowseActivePlay(string cpId, string queue)
        {
            var tag = CPHub.Tidal.GetBrowseTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.RoomSelect(tag, session, CPHub.GetSelectedRoom(cpId), CPHub.TidalBrowse.GetActiveContainerId(cpId), queue);
        }

        #region PagingNavigation

        /// <summary>
        /// Pages are zero-based. BrowsePagingAvailable has already set the loading flag, so the
        /// branch that sends nothing must clear it again, or every later browse request would be
        /// ignored.
        /// </summary>
        public void BrowsePrevPage(string cpId)
        {
            if (!BrowsePagingAvailable(cpId))
                return;

            int prevPage = CPHub.TidalBrowse.GetCurrentPage(cpId);
            if (prevPage > 0)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting previous page...");
                // Passes the current page; BrowseChangePage applies the -1.
                BrowseChangePage(cpId, prevPage, CPHub.TidalBrowse.GetMaxPage(cpId), -1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "First tidal page currently active. Can't go back a page");
                CPHub.TidalBrowse.SetPageLoading(cpId, false);
            }
        }

        public void BrowseNextPage(string cpId)
        {
            if (!BrowsePagingAvailable(cpId))
                return;

            int currentPage = CPHub.TidalBrowse.GetCurrentPage(cpId);
            int maxPage = CPHub.TidalBrowse.GetMaxPage(cpId);
            if (currentPage < maxPage)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting next page...");
                BrowseChangePage(cpId, currentPage, maxPage, 1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "Last tidal page currently active. Can't go forward a page");
                CPHub.TidalBrowse.SetPageLoading(cpId, false);
            }
        }

        /// <summary>
        /// Moves to currentPage plus direction, updates the page info and both arrows, and browses
        /// that page of the active container. Example: on page 1 with maxPage 3, direction -1 gives
        /// page 0, turns the previous arrow off and the next arrow on, and browses from index 0.
        /// </summary>
        public void BrowseChangePage(string cpId, int currentPage, int maxPage, int direction)
        {
            currentPage += direction;
            CPHub.TidalBrowse.UpdatePageInfo(cpId, currentPage);
            CPHub.TidalBrowse.SetPrevPageAvailable(cpId, currentPage > 0);
            // maxPage is the last zero-based page, so next stays available while currentPage is
            // below it.
            CPHub.TidalBrowse.SetNextPageAvailable(cpId, currentPage < maxPage);
            ContainerBrowse(cpId, CPHub.TidalBrowse.GetActiveContainerId(cpId), currentPage);
        }

        /// <summary>
        /// Sets the loading flag when it returns true. The caller must then send a request whose
        /// response clears that flag, or clear it itself.
        /// </summary>
        public bool BrowsePagingAvailable(string cpId)
        {
            if (!CPHub.TidalBrowse.IsContainerActive(cpId))
                Tools.log?.PrintCP(cpId, tidal, "No tidal container is active. Ignoring next page request");
            else if (CPHub.TidalBrowse.GetPageLoading(cpId))
                Tools.log?.PrintCP(cpId, tidal, "Page load in progress. Ignoring next page request");
            else
            {
                CPHub.TidalBrowse.SetPageLoading(cpId, true);
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Clears the list and requests MaxLines children starting at page times MaxLines on the
        /// browse session. Example: page 2 with MaxLines 8 requests entries 16 to 23. The reply
        /// reaches BrowseBrowseReceived through the browse tag.
        /// </summary>
        public void ContainerBrowse(string cpId, string containerId, int page)
        {
            Tools.log?.PrintCP(cpId, tidal, "Browsing for tidal container...");
            CPHub.TidalBrowse.ListClear(cpId);
            var tag = CPHub.Tidal.GetBrowseTag(cpId);
            var session = Tools.session.GetId(tag);
            int index = (page * CPHub.Tidal.MaxLines);
            gwClient.MediaBrowse(tag, session, containerId, index, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// Plays the selected entry now in the selected room; no loading flag is checked or set.
        /// </summary>
        public void BrowseListItemSelect(string cpId, int itemIndex)
        {
            var itemId = CPHub.TidalBrowse.GetListItemId(cpId, itemIndex);
            var tag = "crestron";
            var session = Tools.session.GetId(tag);
            var selectedRoom = CPHub.GetSelectedRoom(cpId);
            gwClient.RoomSelect(tag, session, selectedRoom, itemId, "now");
        }
        
        /// <summary>
        /// Opens a browse list entry in the collection view. Selecting the collection that is
        /// already active does nothing, so its current state is kept. Otherwise the collection
        /// module is initialised with the entry's two text lines, artwork and favourite status, and
        /// its first page is requested on the collection session. No loading flag is set here.
        /// </summary>
        public void BrowseListCollectionSelect(string cpId, int collectionIndex)
        {
            Tools.log?.PrintCP(cpId, tidal, "Browsing for tidal collection...");
            var id = CPHub.TidalBrowse.GetListItemId(cpId, collectionIndex);
            // Both the active flag and the id must match; an inactive module is reopened even for
            // the same id.
            if (CPHub.TidalCollection.IsActive(cpId) && CPHub.TidalCollection.GetActiveId(cpId) == id)
                return;

            CPHub.TidalCollection.Initialize(cpId, id, CPHub.TidalBrowse.GetListItemLine1(cpId, collectionIndex),
                CPHub.TidalBrowse.GetListItemLine2(cpId, collectionIndex), CPHub.TidalBrowse.GetListItemArtworkUri(cpId, collectionIndex), 
                CPHub.TidalBrowse.GetListItemFavouriteStatus(cpId, collectionIndex));

            var tag = CPHub.Tidal.GetCollectionTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.MediaBrowse(tag, session, id, 0, CPHub.Tidal.MaxLines);
        }

        #region BrowseCollection

        /// <summary>
        /// Handles a page from the collection session. Albums, playlists and plain containers fill
        /// track-style rows; an artist fills name-only rows; an album container fills album rows
        /// with artwork. The total is set only while polling, and the loading flag is cleared in
        /// every case, including unknown classes.
        /// </summary>
        public void BrowseCollectionReceived(string cpId, JObject browseObj)
        {
            string parentClass = (string)browseObj["data"]["class"];
            JToken children = browseObj["data"]["children"];
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];

            switch (parentClass)
            {
                case "md.album.tidal":
                case "md.playlist.tidal":
                case "md.container":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.TidalCollection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    CollectionReceived(cpId, index, count, children);
                    break;

                case "md.artist.tidal":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.TidalCollection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    ArtistReceived(cpId, index, count, children);
                    break;

                case "md.container.tidal.album":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.TidalCollection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    AlbumsReceived(cpId, index, count, children);
                    break;


                default: Tools.log?.PrintCP(cpId, tidal, "Unknown class received from browse request"); break;
            }

            CPHub.TidalCollection.SetPageLoading(cpId, false);
        }

        /// <summary>
        /// Same parsing as ItemsReceived but into the collection module; no visibility flag is set.
        /// </summary>
        public void CollectionReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived data for {0} tidal items starting at index: {1}", count, index));

            CPHub.TidalCollection.SetPageSize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];
                string strArtist = "";
                string strAlbum = "";
                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["artist"] != null)
                {
                    var artists = new List<string>();
                    foreach (JToken artist in item["artist"])
                    {
                        artists.Add(artist.ToString());
                    }
                    strArtist = string.Join(",", artists);
                }
                if (item["album"] != null)
                    strAlbum = (string)item["album"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalCollection.SetListItem(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), HttpUtility.HtmlEncode(strArtist),
                    HttpUtility.HtmlEncode(strAlbum), strArtworkUri, favourite, (index % CPHub.Tidal.MaxLines) + i);
            }
            CPHub.TidalCollection.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, tidal, "Finished setting received tidal collection");
        }

        /// <summary>
        /// Each child becomes a row with only its name, id and class: the second and third lines
        /// and artwork are empty, and favourite is false. A name of TIDAL Rising is shown as Top
        /// Tracks.
        /// </summary>
        public void ArtistReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived data for {0} tidal artist items starting at index: {1}", count, index));

            CPHub.TidalCollection.SetPageSize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                var artist = items[i];
                string strArtist = "";
                if (artist["name"] != null)
                    strArtist = (string)artist["name"];
                if (strArtist == "TIDAL Rising")
                    strArtist = "Top Tracks";

                CPHub.TidalCollection.SetListItem(cpId, (string)artist["id"], (string)artist["class"],
                    strArtist, "", "", "", false, (index % CPHub.Tidal.MaxLines) + i);
            }
            CPHub.TidalCollection.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, tidal, "Finished setting received tidal collection");
        }

        /// <summary>
        /// Rows hold the album name and artwork only, with favourite fixed at false. The slot
        /// formula matches the other lists: index 30 with MaxLines 10 puts child 0 at slot 0.
        /// </summary>
        public void AlbumsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived data for {0} tidal artist items starting at index: {1}", count, index));

            CPHub.TidalCollection.SetPageSize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                var album = items[i];
                string strAlbum = "";
                string strArtworkUri = "";
                if (album["name"] != null)
                    strAlbum = (string)album["name"];
                if (album["art_uri"] != null)
                    strArtworkUri = (string)album["art_uri"];

                CPHub.TidalCollection.SetListItem(cpId, (string)album["id"], (string)album["class"],
                    strAlbum, "", "", strArtworkUri, false, (index % CPHub.Tidal.MaxLines) + i);
            }
            CPHub.TidalCollection.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, tidal, "Finished setting received tidal collection of albums");
        }
        #endregion

        #region CollectionActions

        public void CollectionActivePlayNow(string cpId) => CollectionActivePlay(cpId, "now");

        public void CollectionActivePlayLater(string cpId) => CollectionActivePlay(cpId, "last");

        /// <summary>
        /// Plays the active collection as a whole under the fixed crestron tag.
        /// </summary>
        public void CollectionActivePlay(string cpId, string queue)
        {
            var tag = "crestron";
            var session = Tools.session.GetId(tag);

            gwClient.RoomSelect(tag, session, CPHub.GetSelectedRoom(cpId), CPHub.TidalCollection.GetActiveId(cpId), queue);
        }

        #endregion

        #region CollectionPagingNavigation

        /// <summary>
        /// Mirrors BrowsePrevPage on the collection module: CollectionPagingAvailable sets the
        /// flag, so the branch that sends nothing clears it.
        /// </summary>
        public void CollectionPrevPage(string cpId)
        {
            if (!CollectionPagingAvailable(cpId))
                return;

            int prevPage = CPHub.TidalCollection.GetCurrentPage(cpId);
            if (prevPage > 0)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting previous page...");
                CollectionChangePage(cpId, prevPage, CPHub.TidalCollection.GetMaxPage(cpId), -1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "First tidal page currently active. Can't go back a page");
                CPHub.TidalCollection.SetPageLoading(cpId, false);
            }

        }

        /// <summary>
        /// Mirrors BrowseNextPage; reaching maxPage clears the flag without a request.
        /// </summary>
        public void CollectionNextPage(string cpId)
        {
            if (!CollectionPagingAvailable(cpId))
                return;

            int currentPage = CPHub.TidalCollection.GetCurrentPage(cpId);
            int maxPage = CPHub.TidalCollection.GetMaxPage(cpId);

            if (currentPage < maxPage)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting next page...");
                CollectionChangePage(cpId, currentPage, maxPage, 1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "Last tidal page currently active. Can't go forward a page");
                CPHub.TidalCollection.SetPageLoading(cpId, false);
            }
        }

        /// <summary>
        /// Builds the request inline rather than through ContainerBrowse, because it targets the
        /// collection session and the active collection id. Example: moving to page 3 with MaxLines
        /// 10 requests from index 30.
        /// </summary>
        public void CollectionChangePage(string cpId, int currentPage, int maxPage, int direction)
        {
            currentPage += direction;
            CPHub.TidalCollection.UpdatePageInfo(cpId, currentPage);
            CPHub.TidalCollection.SetPrevPageAvailable(cpId, currentPage > 0);
            CPHub.TidalCollection.SetNextPageAvailable(cpId, currentPage < maxPage);
            var activeId = CPHub.TidalCollection.GetActiveId(cpId);
            var index = (currentPage * CPHub.Tidal.MaxLines);
            var tag = CPHub.Tidal.GetCollectionTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.MediaBrowse(tag, session, activeId, index, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// Same contract as BrowsePagingAvailable: a true result leaves the collection loading flag
        /// set for the caller to resolve.
        /// </summary>
        public bool CollectionPagingAvailable(string cpId)
        {
            if (!CPHub.TidalCollection.IsActive(cpId))
                Tools.log?.PrintCP(cpId, tidal, "No tidal container is active. Ignoring next page request");
            else if (CPHub.TidalCollection.GetPageLoading(cpId))
                Tools.log?.PrintCP(cpId, tidal, "Page load in progress. Ignoring next page request");
            else
            {
                CPHub.TidalCollection.SetPageLoading(cpId, true);
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// The three container classes are opened by browsing their first page on the collection
        /// session, so the reply replaces the collection view. Any other class is played now in the
        /// selected room. No loading flag is set on either path.
        /// </summary>
        public void CollectionItemSelect(string cpId, int collectionIndex)
        {
            var itemClass = CPHub.TidalCollection.GetListItemClass(cpId, collectionIndex);

            if (itemClass == "md.container")
            {
                var id = CPHub.TidalCollection.GetListItemId(cpId, collectionIndex);
                var tag = CPHub.Tidal.GetCollectionTag(cpId);
                var session = Tools.session.GetId(tag);
                gwClient.MediaBrowse(tag, session, id, 0, CPHub.Tidal.MaxLines);
            }
            else if (itemClass == "md.container.tidal.album")
            {
                var id = CPHub.TidalCollection.GetListItemId(cpId, collectionIndex);
                var tag = CPHub.Tidal.GetCollectionTag(cpId);
                var session = Tools.session.GetId(tag);
                gwClient.MediaBrowse(tag, session, id, 0, CPHub.Tidal.MaxLines);
            }
            else if (itemClass == "md.album.tidal")
            {
                var id = CPHub.TidalCollection.GetListItemId(cpId, collectionIndex);
                var tag = CPHub.Tidal.GetCollectionTag(cpId);
                var session = Tools.session.GetId(tag);
                gwClient.MediaBrowse(tag, session, id, 0, CPHub.Tidal.MaxLines);
            }
            else
            {
                var tag = "crestron";
                var session = Tools.session.GetId(tag);
                gwClient.RoomSelect(tag, session, CPHub.GetSelectedRoom(cpId), CPHub.TidalCollection.GetListItemId(cpId, collectionIndex), "now");
            }
        }

        #region BrowseSearch

        /// <summary>
        /// Browse replies on the search tag reach here and change nothing; search results arrive as
        /// /media/match and go to MatchSearchReceived.
        /// </summary>
        public void BrowseSearchReceived(string cpId, JObject browseObj)
        {
        }

        /// <summary>
        /// Takes the kind of the whole page from its first child's class, so a page is treated as
        /// holding one kind. Empty results clear the loading flag and return before the switch.
        /// After a recognised kind is filled, type buttons are enabled and the flag is cleared.
        /// </summary>
        private void MatchSearchReceived(string cpId, JObject matchObj)
        {
            JToken children = matchObj["data"]["children"];
            int index = (int)matchObj["data"]["index"];
            int count = (int)matchObj["data"]["count"];

            if (CPHub.Tidal.IsPolling(cpId))
                CPHub.TidalSearch.ListSetTotal(cpId, (int)matchObj["data"]["total"]);
            
            // Checked before children[0] is read, which an empty array could not supply.
            if (count == 0)
            {
                Tools.log?.PrintCP(cpId, "No search results");
                CPHub.TidalSearch.SetPageLoading(cpId, false);
                return;
            }

            switch (children[0]["class"].ToString())
            {
                case "md.artist.tidal":
                    SearchArtistsReceived(cpId, index, count, children);
                    break;

                case "md.track.tidal":
                    SearchTracksReceived(cpId, index, count, children);
                    break;

                case "md.album.tidal":
                    SearchAlbumsReceived(cpId, index, count, children);
                    break;

                case "md.playlist.tidal":
                    SearchPlaylistsReceived(cpId, index, count, children);
                    break;

                default: throw new Exception("Unrecognised class in /media/match response");
            }
            CPHub.TidalSearch.SetTypesAvailable(cpId, true);
            CPHub.TidalSearch.SetPageLoading(cpId, false);
        }

        /// <summary>
        /// Search rows use i as the slot, not the index-based slot the browse and collection lists
        /// use; index appears only in the log. Artists get no second line.
        /// </summary>
        public void SearchArtistsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived search data for {0} tidal artist starting at index: {1}", count, index));

            CPHub.TidalSearch.SetPageSize(cpId, count);
            CPHub.TidalSearch.SetListCollectionsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];

                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalSearch.SetListCollection(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), "", strArtworkUri, favourite, i);
            }
            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (artist)");
        }

        /// <summary>
        /// Artists are comma-joined as in ItemsReceived, and album is the third line.
        /// </summary>
        public void SearchTracksReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived search data for {0} tidal artist starting at index: {1}", count, index));

            CPHub.TidalSearch.SetPageSize(cpId, count);
            CPHub.TidalSearch.SetListItemsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];

                string strArtist = "";
                string strAlbum = "";
                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["artist"] != null)
                {
                    var artists = new List<string>();
                    foreach (JToken artist in item["artist"])
                    {
                        artists.Add(artist.ToString());
                    }
                    strArtist = string.Join(",", artists);
                }
                if (item["album"] != null)
                    strAlbum = (string)item["album"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalSearch.SetListItem(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), strArtist,
                    strAlbum, strArtworkUri, favourite, i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (tracks)");
        }

        /// <summary>
        /// The second line is the album artist only, with no description fallback.
        /// </summary>
        public void SearchAlbumsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived search data for {0} tidal albums starting at index: {1}", count, index));

            CPHub.TidalSearch.SetPageSize(cpId, count);
            CPHub.TidalSearch.SetListCollectionsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];

                string strArtist = "";
                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["album_artist"] != null)
                    strArtist = (string)item["album_artist"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalSearch.SetListCollection(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), strArtist, strArtworkUri, favourite, i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (albums)");
        }

        /// <summary>
        /// The second line is the playlist's description when present.
        /// </summary>
        public void SearchPlaylistsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived search data for {0} tidal playlists starting at index: {1}", count, index));
            CPHub.TidalSearch.SetPageSize(cpId, count);
            CPHub.TidalSearch.SetListCollectionsVisible(cpId, true);
            for (int i = 0; i < count; i++)
            {
                var item = items[i];

                string strArtist = "";
                string strArtworkUri = "";
                bool favourite = false;
                if (item["isFavourite"] != null)
                    favourite = (bool)item["isFavourite"];
                if (item["description"] != null)
                    strArtist = (string)item["description"];
                if (item["art_uri"] != null)
                    strArtworkUri = (string)item["art_uri"];

                CPHub.TidalSearch.SetListCollection(cpId, (string)item["id"], (string)item["class"],
                    HttpUtility.HtmlEncode((string)item["name"]), strArtist, strArtworkUri, favourite, i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (playlists)");
        }
        #endregion

        #region SearchActions

        /// <summary>
        /// Starts a new search. Empty text and a pending load are ignored. With no type chosen yet,
        /// the type defaults to audio.artist and is stored, so later paging sends that type. The
        /// text is stored as the active search and read back for the request.
        /// </summary>
        public void Search(string cpId, string searchArg)
        {
            if (string.IsNullOrEmpty(searchArg))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search argument is empty. Ignoring search request");
                return;
            }

            if (CPHub.TidalSearch.GetPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request");
                return;
            }
            // Set after both checks pass; MatchSearchReceived clears it when results or an empty
            // result arrive.
            CPHub.TidalSearch.SetPageLoading(cpId, true);

            var curSearchType = CPHub.TidalSearch.GetActiveSearchType(cpId);
            // A null or empty type counts as none chosen.
            if (string.IsNullOrEmpty(curSearchType))
            {
                curSearchType = "audio.artist";
                CPHub.TidalSearch.SetActiveSearchType(cpId, curSearchType);
            }

            CPHub.TidalSearch.SetActiveSearch(cpId, searchArg);

            RunSearch(cpId, CPHub.TidalSearch.GetActiveSearch(cpId), curSearchType);
        }

        public void SearchArtists(string cpId) => SearchCategory(cpId, "audio.artist");

        public void SearchTracks(string cpId) => SearchCategory(cpId, "audio.tracks");

        public void SearchAlbums(string cpId) => SearchCategory(cpId, "audio.album");

        public void SearchPlaylists(string cpId) => SearchCategory(cpId, "audio.playlist");

        /// <summary>
        /// Re-runs the stored search text under another class. It is ignored when nothing has been
        /// searched yet or a load is pending. The class is stored before running, so paging keeps
        /// using it.
        /// </summary>
        public void SearchCategory(string cpId, string searchClass)
        {
            if (string.IsNullOrEmpty(CPHub.TidalSearch.GetActiveSearch(cpId)))
            {
                Tools.log?.PrintCP(cpId, "Airable", "No active search. Ignoring");

                return;
            }

            if (CPHub.TidalSearch.GetPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request");
                return;
            }
            CPHub.TidalSearch.SetPageLoading(cpId, true);

            CPHub.TidalSearch.SetActiveSearchType(cpId, searchClass);
            RunSearch(cpId, CPHub.TidalSearch.GetActiveSearch(cpId), searchClass);
        }

        /// <summary>
        /// Clears and re-initialises the search list, then asks for the first MaxLines matches of
        /// searchClass within the control point's service id. Its callers set the loading flag; the
        /// match reply clears it.
        /// </summary>
        public void RunSearch(string cpId, string searchArg, string searchClass)
        {
            Tools.log?.PrintCP(cpId, tidal, "Tidal search: " + searchArg);
            CPHub.TidalSearch.ListClear(cpId);
            CPHub.TidalSearch.ListInitialize(cpId);
            var serviceId = CPHub.Tidal.GetServiceId(cpId);
            var tag = CPHub.Tidal.GetSearchTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.MediaMatch(tag, session, serviceId, searchClass, searchArg, 0, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// Same shape as the browse and collection versions, on the search module; the flag is
        /// cleared when there is no earlier page.
        /// </summary>
        public void SearchPrevPage(string cpId)
        {
            if (!SearchPagingAvailable(cpId))
                return;

            int prevPage = CPHub.TidalSearch.GetCurrentPage(cpId);
            if (prevPage > 0)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting previous page...");
                SearchChangePage(cpId, prevPage, CPHub.TidalSearch.GetMaxPage(cpId), -1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "First tidal page currently active. Can't go back a page");
                CPHub.TidalSearch.SetPageLoading(cpId, false);
            }

        }

        public void SearchNextPage(string cpId)
        {
            if (!SearchPagingAvailable(cpId))
                return;

            int currentPage = CPHub.TidalSearch.GetCurrentPage(cpId);
            int maxPage = CPHub.TidalSearch.GetMaxPage(cpId);
            if (currentPage < maxPage)
            {
                Tools.log?.PrintCP(cpId, tidal, "Getting next page...");
                SearchChangePage(cpId, currentPage, maxPage, 1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, tidal, "Last tidal page currently active. Can't go forward a page");
                CPHub.TidalSearch.SetPageLoading(cpId, false);
            }
        }

        /// <summary>
        /// Re-sends the match with the stored type and text from index currentPage times MaxLines.
        /// Example: moving to page 1 with MaxLines 10 requests from index 10.
        /// </summary>
        public void SearchChangePage(string cpId, int currentPage, int maxPage, int direction)
        {
            currentPage += direction;
            CPHub.TidalSearch.UpdatePageInfo(cpId, currentPage);
            CPHub.TidalSearch.SetPrevPageAvailable(cpId, currentPage > 0);
            CPHub.TidalSearch.SetNextPageAvailable(cpId, currentPage < maxPage);
            // The search list is cleared here on paging, as ContainerBrowse does for browse.
            CPHub.TidalSearch.ListClear(cpId);
            var tag = CPHub.Tidal.GetSearchTag(cpId);
            var session = Tools.session.GetId(tag);
            var index = (currentPage * CPHub.Tidal.MaxLines);
            gwClient.MediaMatch(tag, session, CPHub.Tidal.GetServiceId(cpId), CPHub.TidalSearch.GetActiveSearchType(cpId), CPHub.TidalSearch.GetActiveSearch(cpId), index, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// A true result leaves the search loading flag set for the caller.
        /// </summary>
        public bool SearchPagingAvailable(string cpId)
        {
            if (!CPHub.TidalSearch.IsActive(cpId))
                Tools.log?.PrintCP(cpId, tidal, "No tidal search is active. Ignoring next page request");
            else if (CPHub.TidalSearch.GetPageLoading(cpId))
                Tools.log?.PrintCP(cpId, tidal, "Page load in progress. Ignoring next page request");
            else
            {
                CPHub.TidalSearch.SetPageLoading(cpId, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Plays the selected search entry now in the selected room.
        /// </summary>
        public void SearchListItemSelect(string cpId, int itemIndex)
        {
            var itemId = CPHub.TidalSearch.GetListItemId(cpId, itemIndex);
            var tag = "crestron";
            var session = Tools.session.GetId(tag);
            var selectedRoom = CPHub.GetSelectedRoom(cpId);
            gwClient.RoomSelect(tag, session, selectedRoom, itemId, "now");
        }

        /// <summary>
        /// Same as BrowseListCollectionSelect, but the entry comes from the search list. Both share
        /// the one collection module, so a collection opened from search replaces one opened from
        /// browse.
        /// </summary>
        public void SearchListCollectionSelect(string cpId, int collectionIndex)
        {
            Tools.log?.PrintCP(cpId, tidal, "Browsing for tidal collection...");
            var id = CPHub.TidalSearch.GetListItemId(cpId, collectionIndex);
            if (CPHub.TidalCollection.IsActive(cpId) && CPHub.TidalCollection.GetActiveId(cpId) == id)
                return;

            CPHub.TidalCollection.Initialize(cpId, id, CPHub.TidalSearch.GetListItemLine1(cpId, collectionIndex),
                CPHub.TidalSearch.GetListItemLine2(cpId, collectionIndex), CPHub.TidalSearch.GetListItemArtworkUri(cpId, collectionIndex),
                CPHub.TidalSearch.GetListItemFavouriteStatus(cpId, collectionIndex));

            var tag = CPHub.Tidal.GetCollectionTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.MediaBrowse(tag, session, id, 0, CPHub.Tidal.MaxLines);
        }
        #endregion

        #endregion

        #region Tabs

        /// <summary>
        /// Browses the service root on the tabs session, using the service id as the container id;
        /// the reply goes to BrowseTabsReceived. It runs once the session store holds all four
        /// tags.
        /// </summary>
        public void LoadTabs(string cpId)
        {
            Tools.log?.PrintCP(cpId, tidal, "Loading tidal tabs to control point...");
            var tabsTag = CPHub.Tidal.GetTabsTag(cpId);
            var tabsSession = Tools.session.GetId(tabsTag);
            gwClient.MediaBrowse(tabsTag, tabsSession, CPHub.Tidal.GetServiceId(cpId), 0, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// Stores the id of each known tab by its class; unknown classes are logged and skipped. A
        /// root class other than md.tidal throws before anything changes. Browse state is reset
        /// before the ids are stored.
        /// </summary>
        public void BrowseTabsReceived(string cpId, JObject browseObj)
        {
            string parentClass = (string)browseObj["data"]["class"];
            if (parentClass != "md.tidal")
                throw new Exception("Tidal browse tabs received response with incorrect class");

            JToken children = browseObj["data"]["children"];
            CPHub.TidalBrowse.Reset(cpId);
            int count = children.Count();
            Tools.log?.PrintCP(cpId, tidal, string.Format("Receveived data for {0} tidal tabs", count));
            for (int i = 0; i < count; i++)
            {
                string itemClass = (string)children[i]["class"];
                string itemId = (string)children[i]["id"];
                switch (itemClass)
                {
                    case "md.tidal.whatsnew": CPHub.TidalTabs.SetWhatsNewId(cpId, itemId); break;
                    case "md.tidal.rising": CPHub.TidalTabs.SetTidalRisingId(cpId, itemId); break;
                    case "md.tidal.genres": CPHub.TidalTabs.SetGenresId(cpId, itemId); break;
                    // The playlists class is stored as the Moods id and is loaded by Moods.
                    case "md.tidal.playlists": CPHub.TidalTabs.SetMoodsId(cpId, itemId); break;
                    case "md.tidal.mytidal": CPHub.TidalTabs.SetMyTidalId(cpId, itemId); break;
                    default: Tools.log?.PrintCP(cpId, tidal, "Unknown class received from tabs browse request"); break;
                }
            }
        }

        /// <summary>
        /// Selecting the tab already shown does nothing. Otherwise browse state is reset, the tab
        /// name recorded, and the tab's first MaxLines entries listed on the browse session;
        /// ListBrowseReceived handles the reply.
        /// </summary>
        private void LoadTab(string cpId, string tabId, string tabClass, string tabName)
        {
            // Compared against the display name passed by the tab shortcuts below.
            if (CPHub.TidalBrowse.GetActiveTabName(cpId) == tabName)
                return;

            CPHub.TidalBrowse.Reset(cpId);
            CPHub.TidalBrowse.SetActiveTabName(cpId, tabName);

            var tag = CPHub.Tidal.GetBrowseTag(cpId);
            var session = Tools.session.GetId(tag);
            gwClient.MediaList(tag, session, tabId, tabClass, 0, CPHub.Tidal.MaxLines);
        }

        /// <summary>
        /// Each shortcut passes the id stored by BrowseTabsReceived, the list class MediaList
        /// needs, and the display name used for the repeat check.
        /// </summary>
        public void WhatsNew(string cpId) => LoadTab(cpId, CPHub.TidalTabs.GetWhatsNewId(cpId), "audio.whatsnew", "What's New");
        public void TidalRising(string cpId) => LoadTab(cpId, CPHub.TidalTabs.GetTidalRisingId(cpId), "audio.rising", "TIDAL Rising");
        public void Genres(string cpId) => LoadTab(cpId, CPHub.TidalTabs.GetGenresId(cpId), "audio.genre", "Genres");
        public void Moods(string cpId) => LoadTab(cpId, CPHub.TidalTabs.GetMoodsId(cpId), "playlist.playlist", "Moods");
        public void MyTidal(string cpId) => LoadTab(cpId, CPHub.TidalTabs.GetMyTidalId(cpId), "audio.mytidal", "My TIDAL");

        #endregion
    }
}
