/*
 * Connects one cpId's Tidal browse, collection, search and action screens to
 * DriverHub.DriverModule.tidalService, and raises their state as digital, analog and serial
 * events. Inbound commands such as tab presses, paging, 1-based item numbers and search text are
 * forwarded to tidalService together with cpId. Item numbers are first turned into 0-based
 * indexes. Outbound, each Set... method hands its value and matching event to the
 * SetDigitalOutput, SetAnalogOutput or SetStringOutput helper. The public list models BrowseList,
 * CollectionList and SearchList are read back here when an item's actions are opened. The three
 * ActiveActionItemInitialize overloads copy the chosen item into ActiveActionItem and push its
 * text, artwork and favourite state to the Actions outputs.
 */
using System;
using System.Collections.Generic;

namespace PeldevioDriverSIMPLSharp.ServiceModules
{
    /// <summary>
    /// cpId, ServiceId and the Set...Output helpers are not declared here and come through the
    /// ServiceModule base class.
    /// </summary>
    public class TidalModule : ServiceModule
    {
        #region Fields

        public List<TidalContainer> BrowseStack = new List<TidalContainer>();
        public TidalContainer[] BrowseContainers;
        /// <summary>
        /// Read by BrowseActiveAction and BrowseListAction, and nothing in this class assigns it;
        /// both throw NullReferenceException if it is still null when they run.
        /// </summary>
        public TidalBrowseList BrowseList;
        public TidalActiveActionItem ActiveActionItem;
        /// <summary>
        /// Read by CollectionActiveAction and CollectionItemAction, with the same null behaviour as
        /// BrowseList.
        /// </summary>
        public TidalCollectionList CollectionList;
        /// <summary>
        /// Read by SearchListAction, which indexes its Children directly.
        /// </summary>
        public TidalSearchList SearchList;

        /// <summary>
        /// These five flags back the WhatsNew, TidalRising, Genres, Moods and MyTidal availability
        /// outputs. Their setters pass them to SetDigitalOutput by ref so the helper can read and
        /// write them. The other digital outputs use the overload without a backing field.
        /// </summary>
        public bool whatsNewAvailable = false;
        public bool tidalRisingAvailable = false;
        public bool genresAvailable = false;
        public bool moodsAvailable = false;
        public bool myTidalAvailable = false;
        /// <summary>
        /// Written through the ref passed by SetBrowseActiveTabName and read when the browse-list
        /// actions title is built. If it is null, C# string concatenation treats it as empty, so
        /// the title starts with " - ".
        /// </summary>
        public string browseActiveTabName;
        #endregion

        #region Class Declarations
        /// <summary>
        /// Fields start as empty strings rather than null, so concatenating or comparing them never
        /// meets a null.
        /// </summary>
        public class TidalContainer
        {
            public string Id = "";
            public string Name = "";
            public string Class = "";
        }
        /// <summary>
        /// One row of a browse, collection or search page. Class decides how
        /// ActiveActionItemInitialize lays out the three action lines, and Id, FavouriteStatus,
        /// Source and Index are copied into ActiveActionItem.
        /// </summary>
        public class TidalListChild
        {
            public string Id { get; set; }
            public string Class { get; set; }
            public string Name { get; set; }
            public string Artist { get; set; }
            public string Album { get; set; }
            public string Line1 { get; set; }
            public string Line2 { get; set; }
            public string ArtworkUri { get; set; }
            public bool FavouriteStatus { get; set; }
            public string Source { get; set; }
            public int Index { get; set; }
        }
        public class TidalBrowseList
        {
            /// <summary>
            /// BrowseListAction looks rows up by key val - 1, so the first row is expected under
            /// key 0.
            /// </summary>
            public Dictionary<int, TidalListChild> Children;
            public string Name { get; set; }
            public string Id { get; set; }
            /// <summary>
            /// Nullable, but the browse-list actions screen disables favouriting whatever this
            /// holds.
            /// </summary>
            public bool? FavouriteStatus { get; set; }
            public int CurrentPage { get; set; }
            public int MaxPage { get; set; }
            public int Total { get; set; }
        }
        /// <summary>
        /// Describes whichever item the Actions screen currently shows. ActiveActionItemInitialize
        /// replaces the whole object each time, so nothing carries over from the previous item.
        /// Index stays 0 when a whole list is chosen.
        /// </summary>
        public class TidalActiveActionItem
        {
            public string Id { get; set; }
            public bool? FavouriteStatus { get; set; }
            public string Source { get; set; }
            public int Index { get; set; }
        }
        /// <summary>
        /// Unlike the browse list, this carries a header Line2 and artwork. Its nullable
        /// FavouriteStatus decides whether favouriting is offered for the collection as a whole.
        /// </summary>
        public class TidalCollectionList
        {
            public Dictionary<int, TidalListChild> Children;
            public string Name { get; set; }
            public string Line2 { get; set; }
            public string ArtworkUri { get; set; }
            public bool? FavouriteStatus { get; set; }
            public string Id { get; set; }
            public int CurrentPage { get; set; }
            public int MaxPage { get; set; }
            public int Total { get; set; }
        }
        /// <summary>
        /// Has no FavouriteStatus and no ActiveActionItemInitialize overload for the list itself;
        /// only its children can become the active action item.
        /// </summary>
        public class TidalSearchList
        {
            public Dictionary<int, TidalListChild> Children;
            public string Name { get; set; }
            public string Id { get; set; }
            public int CurrentPage { get; set; }
            public int MaxPage { get; set; }
            public int Total { get; set; }
        }
        #endregion

        /// <summary>
        /// Registers this instance with CPHub.Tidal.
        /// </summary>
        public override void AddModule()
        {
            CPHub.Tidal.AddModule(this);
        }

        /// <summary>
        /// Stores serviceId and builds the four tags from cpId as it is at the moment of the call,
        /// so cpId must already be set. For example, a cpId of 3 gives TabsTag "tidal-tabs-3" and
        /// SearchTag "tidal-search-3". Calling again rebuilds all four tags from the current cpId.
        /// </summary>
        public void Initialize(string serviceId)
        {
            ServiceId = serviceId;
            TabsTag = "tidal-tabs-" + cpId;
            BrowseTag = "tidal-browse-" + cpId;
            CollectionTag = "tidal-collection-" + cpId;
            SearchTag = "tidal-search-" + cpId;
        }

        #region Properties

        /// <summary>
        /// The four tag properties are plain wrappers over their fields; Initialize is the only
        /// place in this class that assigns them.
        /// </summary>
        string _tabsTag;
        public string TabsTag
        {
            get { return _tabsTag; }
            set { _tabsTag = value; }
        }

        string _browseTag;
        public string BrowseTag
        {
            get { return _browseTag; }
            set { _browseTag = value; }
        }

        string _collectionTag;
        public string CollectionTag
        {
            get { return _collectionTag; }
            set { _collectionTag = value; }
        }

        string _searchTag;
        public string SearchTag
        {
            get { return _searchTag; }
            set { _searchTag = value; }
        }

        string _whatsNewId;
        public string WhatsNewId
        {
            get { return _whatsNewId; }
            set { _whatsNewId = value; }
        }

        string _tidalRisingId;
        public string TidalRisingId
        {
            get { return _tidalRisingId; }
            set { _tidalRisingId = value; }
        }

        string _genresId;
        public string GenresId
        {
            get { return _genresId; }
            set { _genresId = value; }
        }

        string _moodsId;
        public string MoodsId
        {
            get { return _moodsId; }
            set { _moodsId = value; }
        }

        string _myTidalId;
        public string MyTidalId
        {
            get { return _myTidalId; }
            set { _myTidalId = value; }
        }

        public bool BrowsePageLoading { get; set; }

        /// <summary>
        /// Opens the Actions screen for one list row. It copies the row into a fresh
        /// ActiveActionItem, then sets all three text lines, the artwork and both favourite
        /// outputs, so no text from an earlier item remains.
        /// </summary>
        public void ActiveActionItemInitialize(TidalListChild item)
        {
            ActiveActionItem = new TidalActiveActionItem()
            {
                Id = item.Id,
                FavouriteStatus = item.FavouriteStatus,
                Source = item.Source,
                Index = item.Index
            };

            if (item.Class == "md.track.tidal")
            {
                SetActionsLine1(item.Name);
                SetActionsLine2(item.Artist);
                SetActionsLine3(item.Album);
            }
            else
            {
                SetActionsLine1(item.Line1);
                SetActionsLine2(item.Line2);
                SetActionsLine3("");
            }
            SetActionsArtworkUri(item.ArtworkUri);

            // A single row always offers favouriting, unlike the browse-list overload.
            SetActionsFavouriteAvailable(true);
            // The row's FavouriteStatus is a plain bool, so it is passed straight through; an
            // unset row gives false.
            SetActionsFavouriteStatus(item.FavouriteStatus);
        }
        /// <summary>
        /// Opens the Actions screen for the whole current browse list rather than one row. Source
        /// marks it as the active browse list, and Index is left at its default of 0.
        /// </summary>
        public void ActiveActionItemInitialize(TidalBrowseList list)
        {
            ActiveActionItem = new TidalActiveActionItem()
            {
                Id = list.Id,
                FavouriteStatus = list.FavouriteStatus,
                Source = "browse.activelist",
            };

            // The title joins the stored tab name and the list name; for example, tab "Genres" and
            // list "Pop" give "Genres - Pop".
            SetActionsLine1(browseActiveTabName + " - " + list.Name);
            SetActionsLine2("");
            SetActionsLine3("");
            SetActionsArtworkUri("");

            // Favouriting is switched off and shown as false for a browse list, even when
            // list.FavouriteStatus has a value. That value is still copied into ActiveActionItem
            // above.
            SetActionsFavouriteAvailable(false);
            SetActionsFavouriteStatus(false);
        }
        /// <summary>
        /// Opens the Actions screen for the current collection as a whole, using its own name,
        /// Line2 and artwork. Source marks it as the active collection.
        /// </summary>
        public void ActiveActionItemInitialize(TidalCollectionList collection)
        {
            ActiveActionItem = new TidalActiveActionItem()
            {
                Id = collection.Id,
                FavouriteStatus = collection.FavouriteStatus,
                Source = "collection.activelist",
            };

            SetActionsLine1(collection.Name);
            SetActionsLine2(collection.Line2);
            SetActionsLine3("");
            SetActionsArtworkUri(collection.ArtworkUri);
            
            // A null status means the collection cannot be favourited, so availability and status
            // are both forced false. Otherwise the cast to bool cannot throw, because HasValue was
            // checked first.
            if (!ActiveActionItem.FavouriteStatus.HasValue)
            {
                SetActionsFavouriteAvailable(false);
                SetActionsFavouriteStatus(false);
            }
            else
            {
                SetActionsFavouriteAvailable(true);
                SetActionsFavouriteStatus((bool)collection.FavouriteStatus);
            }
        }


        public bool CollectionPageLoading { get; set; }

        public string ActiveSearch { get; set; }
        public string ActiveSearchType { get; set; }

        public bool SearchPageLoading { get; set; }


        #region Browse

        /// <summary>
        /// The five tab methods, like the other parameterless commands below, only pass this
        /// module's cpId to the tidalService method of the same name and return nothing.
        /// </summary>
        public void WhatsNew()
        {
            DriverHub.DriverModule.tidalService.WhatsNew(cpId);
        }
        public void TidalRising()
        {
            DriverHub.DriverModule.tidalService.TidalRising(cpId);
        }
        public void Genres()
        {
            DriverHub.DriverModule.tidalService.Genres(cpId);
        }
        public void Moods()
        {
            DriverHub.DriverModule.tidalService.Moods(cpId);
        }
        public void MyTidal()
        {
            DriverHub.DriverModule.tidalService.MyTidal(cpId);
        }

        /// <summary>
        /// Forwarded to tidalService; the availability of this step is signalled separately through
        /// SetBrowseContainerReturnAvailable.
        /// </summary>
        public void BrowseContainerReturn()
        {
            DriverHub.DriverModule.tidalService.BrowseContainerReturn(cpId);
        }

        /// <summary>
        /// Play Now and Play Later for the active browse list go to tidalService; opening that
        /// list's actions is handled locally by BrowseActiveAction.
        /// </summary>
        public void BrowseActivePlayNow()
        {
            DriverHub.DriverModule.tidalService.BrowseActivePlayNow(cpId);
        }
        public void BrowseActivePlayLater()
        {
            DriverHub.DriverModule.tidalService.BrowseActivePlayLater(cpId);
        }
        /// <summary>
        /// Handled here, not by tidalService: builds the Actions screen from the current
        /// BrowseList.
        /// </summary>
        public void BrowseActiveAction()
        {
            ActiveActionItemInitialize(BrowseList);
        }

        /// <summary>
        /// Paging sends only cpId; the current page is not passed from here, and the page outputs
        /// are set through SetBrowseCurrentPage and SetBrowseMaxPage.
        /// </summary>
        public void BrowsePrevPage()
        {
            DriverHub.DriverModule.tidalService.BrowsePrevPage(cpId);
        }
        public void BrowseNextPage()
        {
            DriverHub.DriverModule.tidalService.BrowseNextPage(cpId);
        }
        #endregion

        #region Actions

        /// <summary>
        /// Only cpId is sent, not ActiveActionItem, so these commands do not carry the chosen
        /// item's Id themselves.
        /// </summary>
        public void ActionsPlayNow()
        {
            DriverHub.DriverModule.tidalService.ActionsPlayNow(cpId);
        }
        public void ActionsPlayNext()
        {
            DriverHub.DriverModule.tidalService.ActionsPlayNext(cpId);
        }
        public void ActionsPlayLater()
        {
            DriverHub.DriverModule.tidalService.ActionsPlayLater(cpId);
        }
        public void ActionsFavouriteToggle()
        {
            DriverHub.DriverModule.tidalService.ActionsFavouriteToggle(cpId);
        }
        #endregion

        #region Collection

        /// <summary>
        /// Play commands for the whole active collection go to tidalService; CollectionActiveAction
        /// below instead builds its actions screen locally.
        /// </summary>
        public void CollectionActivePlayNow()
        {
            DriverHub.DriverModule.tidalService.CollectionActivePlayNow(cpId);
        }
        public void CollectionActivePlayLater()
        {
            DriverHub.DriverModule.tidalService.CollectionActivePlayLater(cpId);
        }
        /// <summary>
        /// Handled locally from CollectionList; throws NullReferenceException if no collection has
        /// been assigned yet.
        /// </summary>
        public void CollectionActiveAction()
        {
            ActiveActionItemInitialize(CollectionList);
        }

        public void CollectionPrevPage()
        {
            DriverHub.DriverModule.tidalService.CollectionPrevPage(cpId);
        }
        public void CollectionNextPage()
        {
            DriverHub.DriverModule.tidalService.CollectionNextPage(cpId);
        }
        #endregion

        #region Search
        /// <summary>
        /// The four search-type commands forward only cpId; the query text reaches tidalService
        /// separately through Search.
        /// </summary>
        public void SearchArtists()
        {
            DriverHub.DriverModule.tidalService.SearchArtists(cpId);
        }
        public void SearchTracks()
        {
            DriverHub.DriverModule.tidalService.SearchTracks(cpId);
        }
        public void SearchAlbums()
        {
            DriverHub.DriverModule.tidalService.SearchAlbums(cpId);
        }
        public void SearchPlaylists()
        {
            DriverHub.DriverModule.tidalService.SearchPlaylists(cpId);
        }
        public void SearchPrevPage()
        {
            DriverHub.DriverModule.tidalService.SearchPrevPage(cpId);
        }
        public void SearchNextPage()
        {
            DriverHub.DriverModule.tidalService.SearchNextPage(cpId);
        }
        #endregion

        #region Browse
        /// <summary>
        /// Item numbers arrive 1-based and the service receives 0-based indexes, so 1 selects index
        /// 0. A value of 0 becomes -1 and is passed on unchecked.
        /// </summary>
        public void BrowseContainerSelect(int val)
        {
            DriverHub.DriverModule.tidalService.BrowseContainerSelect(cpId, val - 1);
        }
        /// <summary>
        /// Items and collections in the browse list are separate commands, matching the separate
        /// BrowseListItemsVisible and BrowseListCollectionsVisible outputs.
        /// </summary>
        public void BrowseListItemSelect(int val)
        {
            DriverHub.DriverModule.tidalService.BrowseListItemSelect(cpId, val - 1);
        }
        public void BrowseListCollectionSelect(int val)
        {
            DriverHub.DriverModule.tidalService.BrowseListCollectionSelect(cpId, val - 1);
        }

        /// <summary>
        /// Looks the row up locally by key val - 1, so 1 opens key 0. A key that is not present
        /// throws KeyNotFoundException.
        /// </summary>
        public void BrowseListAction(int val)
        {
            ActiveActionItemInitialize(BrowseList.Children[val - 1]);
        }
        #endregion

        #region Actions

        /// <summary>
        /// Uses the same 1-based to 0-based conversion as the select methods, so 1 is sent as 0.
        /// </summary>
        public void ActionsSetToPin(int val)
        {
            DriverHub.DriverModule.tidalService.ActionsSetToPin(cpId, val - 1);
        }
        #endregion

        #region Collection
        /// <summary>
        /// Same conversion as the browse select methods: item 1 is sent as index 0.
        /// </summary>
        public void CollectionItemSelect(int val)
        {
            DriverHub.DriverModule.tidalService.CollectionItemSelect(cpId, val - 1);
        }

        /// <summary>
        /// Looks up CollectionList.Children locally by key val - 1, so a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        public void CollectionItemAction(int val)
        {
            ActiveActionItemInitialize(CollectionList.Children[val - 1]);
        }
        #endregion


        #region Search
        /// <summary>
        /// Same 1-based to 0-based conversion before forwarding to tidalService.
        /// </summary>
        public void SearchListItemSelect(int val)
        {
            DriverHub.DriverModule.tidalService.SearchListItemSelect(cpId, val - 1);
        }
        public void SearchListCollectionSelect(int val)
        {
            DriverHub.DriverModule.tidalService.SearchListCollectionSelect(cpId, val - 1);
        }

        /// <summary>
        /// Opens actions for search row val - 1 through the single-row overload, so a track shows
        /// name, artist and album.
        /// </summary>
        public void SearchListAction(int val)
        {
            ActiveActionItemInitialize(SearchList.Children[val - 1]);
        }
        #endregion

        #region Digitals

        /// <summary>
        /// Each digital setter hands its event and value to SetDigitalOutput. These five also pass
        /// their backing flag by ref.
        /// </summary>
        public event EventHandler<DigitalEventArgs> WhatsNewAvailable;
        public void SetWhatsNewAvailable(bool val)
        {
            SetDigitalOutput(WhatsNewAvailable, val, ref whatsNewAvailable);
        }
        public event EventHandler<DigitalEventArgs> TidalRisingAvailable;
        public void SetTidalRisingAvailable(bool val)
        {
            SetDigitalOutput(TidalRisingAvailable, val, ref tidalRisingAvailable);
        }
        public event EventHandler<DigitalEventArgs> GenresAvailable;
        public void SetGenresAvailable(bool val)
        {
            SetDigitalOutput(GenresAvailable, val, ref genresAvailable);
        }
        public event EventHandler<DigitalEventArgs> MoodsAvailable;
        public void SetMoodsAvailable(bool val)
        {
            SetDigitalOutput(MoodsAvailable, val, ref moodsAvailable);
        }

        public event EventHandler<DigitalEventArgs> MyTidalAvailable;
        public void SetMyTidalAvailable(bool val)
        {
            SetDigitalOutput(MyTidalAvailable, val, ref myTidalAvailable);
        }

        /// <summary>
        /// From here on the digital setters use the overload without a backing field, so no last
        /// value is held in this class.
        /// </summary>
        public event EventHandler<DigitalEventArgs> BrowseContainerReturnAvailable;
        public void SetBrowseContainerReturnAvailable(bool val)
        {
            SetDigitalOutput(BrowseContainerReturnAvailable, val);
        }
        public event EventHandler<DigitalEventArgs> BrowseAnyContainerSelected;
        public void SetBrowseAnyContainerSelected(bool val)
        {
            SetDigitalOutput(BrowseAnyContainerSelected, val);
        }
        public event EventHandler<DigitalEventArgs> BrowseActiveActionsAvailable;
        public void SetBrowseActiveActionsAvailable(bool val)
        {
            SetDigitalOutput(BrowseActiveActionsAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowsePrevPageAvailable;
        public void SetBrowsePrevPageAvailable(bool val)
        {
            SetDigitalOutput(BrowsePrevPageAvailable, val);
        }
        public event EventHandler<DigitalEventArgs> BrowseNextPageAvailable;
        public void SetBrowseNextPageAvailable(bool val)
        {
            SetDigitalOutput(BrowseNextPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowseListItemsVisible;
        public void SetBrowseListItemsVisible(bool val)
        {
            SetDigitalOutput(BrowseListItemsVisible, val);
        }
        public event EventHandler<DigitalEventArgs> BrowseListCollectionsVisible;
        public void SetBrowseListCollectionsVisible(bool val)
        {
            SetDigitalOutput(BrowseListCollectionsVisible, val);
        }

        /// <summary>
        /// Both favourite outputs are set by every ActiveActionItemInitialize overload, status
        /// always after availability.
        /// </summary>
        public event EventHandler<DigitalEventArgs> ActionsFavouriteStatus;
        public void SetActionsFavouriteStatus(bool val)
        {
            SetDigitalOutput(ActionsFavouriteStatus, val);
        }
        public event EventHandler<DigitalEventArgs> ActionsFavouriteAvailable;
        public void SetActionsFavouriteAvailable(bool val)
        {
            SetDigitalOutput(ActionsFavouriteAvailable, val);
        }

        /// <summary>
        /// Mirrors BrowseActiveActionsAvailable for the collection screen.
        /// </summary>
        public event EventHandler<DigitalEventArgs> CollectionActiveActionsAvailable;
        public void SetCollectionActiveActionsAvailable(bool val)
        {
            SetDigitalOutput(CollectionActiveActionsAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> CollectionPrevPageAvailable;
        public void SetCollectionPrevPageAvailable(bool val)
        {
            SetDigitalOutput(CollectionPrevPageAvailable, val);
        }
        public event EventHandler<DigitalEventArgs> CollectionNextPageAvailable;
        public void SetCollectionNextPageAvailable(bool val)
        {
            SetDigitalOutput(CollectionNextPageAvailable, val);
        }

        /// <summary>
        /// Shows or hides the group of four search-type buttons as a whole.
        /// </summary>
        public event EventHandler<DigitalEventArgs> SearchTypesAvailable;
        public void SetSearchTypesAvailable(bool val)
        {
            SetDigitalOutput(SearchTypesAvailable, val);
        }

        /// <summary>
        /// One flag per search type, set separately, so callers must clear the others themselves
        /// when the active type changes.
        /// </summary>
        public event EventHandler<DigitalEventArgs> SearchArtistsSelected;
        public void SetSearchArtistsSelected(bool val)
        {
            SetDigitalOutput(SearchArtistsSelected, val);
        }
        public event EventHandler<DigitalEventArgs> SearchTracksSelected;
        public void SetSearchTracksSelected(bool val)
        {
            SetDigitalOutput(SearchTracksSelected, val);
        }
        public event EventHandler<DigitalEventArgs> SearchAlbumsSelected;
        public void SetSearchAlbumsSelected(bool val)
        {
            SetDigitalOutput(SearchAlbumsSelected, val);
        }
        public event EventHandler<DigitalEventArgs> SearchPlaylistsSelected;
        public void SetSearchPlaylistsSelected(bool val)
        {
            SetDigitalOutput(SearchPlaylistsSelected, val);
        }

        /// <summary>
        /// Item and collection visibility for search are separate flags, paired with
        /// SearchListItemSelect and SearchListCollectionSelect.
        /// </summary>
        public event EventHandler<DigitalEventArgs> SearchListItemsVisible;
        public void SetSearchListItemsVisible(bool val)
        {
            SetDigitalOutput(SearchListItemsVisible, val);
        }
        public event EventHandler<DigitalEventArgs> SearchListCollectionsVisible;
        public void SetSearchListCollectionsVisible(bool val)
        {
            SetDigitalOutput(SearchListCollectionsVisible, val);
        }

        public event EventHandler<DigitalEventArgs> SearchPrevPageAvailable;
        public void SetSearchPrevPageAvailable(bool val)
        {
            SetDigitalOutput(SearchPrevPageAvailable, val);
        }
        public event EventHandler<DigitalEventArgs> SearchNextPageAvailable;
        public void SetSearchNextPageAvailable(bool val)
        {
            SetDigitalOutput(SearchNextPageAvailable, val);
        }
        #endregion

        #region DigitalArrays

        /// <summary>
        /// The index is passed through unchanged, unlike the inbound select methods, which subtract
        /// 1 before forwarding.
        /// </summary>
        public event EventHandler<DigitalArrayEventArgs> BrowseContainerSelected;
        public void SetBrowseContainerSelected(bool val, int index)
        {
            SetDigitalOutput(BrowseContainerSelected, val, index);
        }
        #endregion

        #region Analogs

        /// <summary>
        /// Numeric outputs go through SetAnalogOutput, and values are passed as given with no range
        /// check here.
        /// </summary>
        public event EventHandler<AnalogEventArgs> BrowseNumberOfContainers;
        public void SetBrowseNumberOfContainers(int val)
        {
            SetAnalogOutput(BrowseNumberOfContainers, val);
        }

        /// <summary>
        /// Current page, max page and page size are set by separate calls, so nothing here keeps
        /// them consistent with each other.
        /// </summary>
        public event EventHandler<AnalogEventArgs> BrowseCurrentPage;
        public void SetBrowseCurrentPage(int val)
        {
            SetAnalogOutput(BrowseCurrentPage, val);
        }
        public event EventHandler<AnalogEventArgs> BrowseMaxPage;
        public void SetBrowseMaxPage(int val)
        {
            SetAnalogOutput(BrowseMaxPage, val);
        }
        public event EventHandler<AnalogEventArgs> BrowsePageSize;
        public void SetBrowsePageSize(int val)
        {
            SetAnalogOutput(BrowsePageSize, val);
        }

        /// <summary>
        /// Same trio of page outputs for the collection screen.
        /// </summary>
        public event EventHandler<AnalogEventArgs> CollectionCurrentPage;
        public void SetCollectionCurrentPage(int val)
        {
            SetAnalogOutput(CollectionCurrentPage, val);
        }
        public event EventHandler<AnalogEventArgs> CollectionMaxPage;
        public void SetCollectionMaxPage(int val)
        {
            SetAnalogOutput(CollectionMaxPage, val);
        }
        public event EventHandler<AnalogEventArgs> CollectionPageSize;
        public void SetCollectionPageSize(int val)
        {
            SetAnalogOutput(CollectionPageSize, val);
        }

        /// <summary>
        /// Same trio of page outputs for the search screen.
        /// </summary>
        public event EventHandler<AnalogEventArgs> SearchCurrentPage;
        public void SetSearchCurrentPage(int val)
        {
            SetAnalogOutput(SearchCurrentPage, val);
        }
        public event EventHandler<AnalogEventArgs> SearchMaxPage;
        public void SetSearchMaxPage(int val)
        {
            SetAnalogOutput(SearchMaxPage, val);
        }
        public event EventHandler<AnalogEventArgs> SearchPageSize;
        public void SetSearchPageSize(int val)
        {
            SetAnalogOutput(SearchPageSize, val);
        }
        #endregion

        #region Serial

        /// <summary>
        /// Forwards the raw search text with cpId, without trimming or checking it. ActiveSearch
        /// and ActiveSearchType are not set here.
        /// </summary>
        public void Search(string val)
        {
            DriverHub.DriverModule.tidalService.Search(cpId, val);
        }

        /// <summary>
        /// The only string output that keeps its value: browseActiveTabName is passed by ref and
        /// later used in the browse-list actions title.
        /// </summary>
        public event EventHandler<SerialEventArgs> BrowseActiveTabName;
        public void SetBrowseActiveTabName(string val)
        {
            SetStringOutput(BrowseActiveTabName, val, ref browseActiveTabName);
        }
        public event EventHandler<SerialEventArgs> BrowseActiveContainerName;
        /// <summary>
        /// SetBrowsePreviousContainerName raises the BrowseActiveContainerName event.
        /// </summary>
        public void SetBrowsePreviousContainerName(string val)
        {
            SetStringOutput(BrowseActiveContainerName, val);
        }
        /// <summary>
        /// The page-info string is set separately from the numeric page outputs, so the two can
        /// differ if only one is updated.
        /// </summary>
        public event EventHandler<SerialEventArgs> BrowsePageInfo;
        public void SetBrowsePageInfo(string val)
        {
            SetStringOutput(BrowsePageInfo, val);
        }

        public event EventHandler<SerialEventArgs> ActionsLine1;
        public void SetActionsLine1(string val)
        {
            SetStringOutput(ActionsLine1, val);
        }
        public event EventHandler<SerialEventArgs> ActionsLine2;
        public void SetActionsLine2(string val)
        {
            SetStringOutput(ActionsLine2, val);
        }
        public event EventHandler<SerialEventArgs> ActionsLine3;
        public void SetActionsLine3(string val)
        {
            SetStringOutput(ActionsLine3, val);
        }
        public event EventHandler<SerialEventArgs> ActionsArtworkUri;
        public void SetActionsArtworkUri(string val)
        {
            SetStringOutput(ActionsArtworkUri, val);
        }

        /// <summary>
        /// Header outputs for the collection screen; the collection actions overload sets its own
        /// lines from the same CollectionList fields.
        /// </summary>
        public event EventHandler<SerialEventArgs> CollectionLine1;
        public void SetCollectionLine1(string val)
        {
            SetStringOutput(CollectionLine1, val);
        }
        public event EventHandler<SerialEventArgs> CollectionLine2;
        public void SetCollectionLine2(string val)
        {
            SetStringOutput(CollectionLine2, val);
        }
        public event EventHandler<SerialEventArgs> CollectionArtworkUri;
        public void SetCollectionArtworkUri(string val)
        {
            SetStringOutput(CollectionArtworkUri, val);
        }
        public event EventHandler<SerialEventArgs> CollectionPageInfo;
        public void SetCollectionPageInfo(string val)
        {
            SetStringOutput(CollectionPageInfo, val);
        }

        /// <summary>
        /// The search header has a single text line plus artwork, with no Line2 output.
        /// </summary>
        public event EventHandler<SerialEventArgs> SearchLine1;
        public void SetSearchLine1(string val)
        {
            SetStringOutput(SearchLine1, val);
        }
        public event EventHandler<SerialEventArgs> SearchArtworkUri;
        public void SetSearchArtworkUri(string val)
        {
            SetStringOutput(SearchArtworkUri, val);
        }
        public event EventHandler<SerialEventArgs> SearchPageInfo;
        public void SetSearchPageInfo(string val)
        {
            SetStringOutput(SearchPageInfo, val);
        }
        #endregion

        #region SerialArrays

        /// <summary>
        /// Indexed string outputs; the index is handed to SetStringOutput unchanged, with no
        /// 1-based adjustment.
        /// </summary>
        public event EventHandler<SerialArrayEventArgs> BrowseContainerName;
        public void SetBrowseContainerName(string val, int index)
        {
            SetStringOutput(BrowseContainerName, val, index);
        }

        /// <summary>
        /// Browse rows expose three item lines but only two collection lines, with artwork shared
        /// by both kinds of row.
        /// </summary>
        public event EventHandler<SerialArrayEventArgs> BrowseListItemLine1;
        public void SetBrowseListItemLine1(string val, int index)
        {
            SetStringOutput(BrowseListItemLine1, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> BrowseListItemLine2;
        public void SetBrowseListItemLine2(string val, int index)
        {
            SetStringOutput(BrowseListItemLine2, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> BrowseListItemLine3;
        public void SetBrowseListItemLine3(string val, int index)
        {
            SetStringOutput(BrowseListItemLine3, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> BrowseListCollectionLine1;
        public void SetBrowseListCollectionLine1(string val, int index)
        {
            SetStringOutput(BrowseListCollectionLine1, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> BrowseListCollectionLine2;
        public void SetBrowseListCollectionLine2(string val, int index)
        {
            SetStringOutput(BrowseListCollectionLine2, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> BrowseListArtworkUri;
        public void SetBrowseListArtworkUri(string val, int index)
        {
            SetStringOutput(BrowseListArtworkUri, val, index);
        }

        /// <summary>
        /// Collection rows use the same three-line layout as browse items, addressed by the index
        /// as given.
        /// </summary>
        public event EventHandler<SerialArrayEventArgs> CollectionItemLine1;
        public void SetCollectionItemLine1(string val, int index)
        {
            SetStringOutput(CollectionItemLine1, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> CollectionItemLine2;
        public void SetCollectionItemLine2(string val, int index)
        {
            SetStringOutput(CollectionItemLine2, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> CollectionItemLine3;
        public void SetCollectionItemLine3(string val, int index)
        {
            SetStringOutput(CollectionItemLine3, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> CollectionItemArtworkUri;
        public void SetCollectionItemArtworkUri(string val, int index)
        {
            SetStringOutput(CollectionItemArtworkUri, val, index);
        }

        /// <summary>
        /// Search rows mirror the browse-row outputs: three item lines, two collection lines and
        /// one artwork output per index.
        /// </summary>
        public event EventHandler<SerialArrayEventArgs> SearchListItemLine1;
        public void SetSearchListItemLine1(string val, int index)
        {
            SetStringOutput(SearchListItemLine1, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> SearchListItemLine2;
        public void SetSearchListItemLine2(string val, int index)
        {
            SetStringOutput(SearchListItemLine2, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> SearchListItemLine3;
        public void SetSearchListItemLine3(string val, int index)
        {
            SetStringOutput(SearchListItemLine3, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> SearchListCollectionLine1;
        public void SetSearchListCollectionLine1(string val, int index)
        {
            SetStringOutput(SearchListCollectionLine1, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> SearchListCollectionLine2;
        public void SetSearchListCollectionLine2(string val, int index)
        {
            SetStringOutput(SearchListCollectionLine2, val, index);
        }
        public event EventHandler<SerialArrayEventArgs> SearchListArtworkUri;
        public void SetSearchListArtworkUri(string val, int index)
        {
            SetStringOutput(SearchListArtworkUri, val, index);
        }
        #endregion

        #endregion
    }
}
