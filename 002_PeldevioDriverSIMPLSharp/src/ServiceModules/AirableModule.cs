/*
 * Connects one module instance, identified by the inherited cpId, to the driver's airable service
 * in both directions. Incoming commands such as page moves, selections, pin setting and search
 * text are forwarded to DriverHub.DriverModule.airableService together with cpId, and one-based
 * selection numbers become zero-based indexes on the way. Feedback goes out through the Set
 * methods, each raising its digital, analog or serial event through an inherited output helper.
 * Initialize must run once cpId is set because both tags embed it, and BrowseList, SearchList and
 * ActiveActionItem must hold data before the calls that read them.
 */
using System;
using System.Collections.Generic;

namespace PeldevioDriverSIMPLSharp.ServiceModules
{
	public class AirableModule : ServiceModule
	{
		public class AirableContainer
		{
			public string ContainerId = "";
			public string Name = "";
		}
		public AirableContainer[] BrowseContainers;

		public class AirableListChild
		{
			public string Id { get; set; }
			public string Class { get; set; }
			public string Name { get; set; }
			public string Description { get; set; }
			public string ArtworkUri { get; set; }
			public bool FavouriteStatus{ get; set; }
			public string Type{ get; set; }
			public int Index{ get; set; }
		}
		public class AirableBrowseList
		{
			public string Id { get; set; }
			public int CurrentPage { get; set; }
			public int MaxPage { get; set; }
			public int Total { get; set; }
			/// <summary>
			/// ItemAction reads this with val minus one, so keys are zero-based positions; a
			/// missing key makes the Dictionary indexer throw KeyNotFoundException.
			/// </summary>
			public Dictionary<int, AirableListChild> Children;
		}
		public class AirableSearchList
		{
			public string Id { get; set; }
			public int Total = 0;
			/// <summary>
			/// SearchAction reads this the same way, with keys starting at zero.
			/// </summary>
			public Dictionary<int, AirableListChild> Children;
		}
		public AirableBrowseList BrowseList;
		public AirableSearchList SearchList;

		public AirableModule() { }

		public override void AddModule()
		{
			CPHub.Airable.AddModule(this);
		}

		public void Initialize(string serviceId)
		{
			ServiceId = serviceId;

			// Tags are built from cpId at this point, so cpId 3 yields airable-browse-3 and
			// airable-search-3; a later change to cpId does not update them.
			BrowseTag = "airable-browse-" + cpId;
			SearchTag = "airable-search-" + cpId;
		}

		public string BrowseTag { get; set; }
		public string SearchTag { get; set; }

		public bool BrowsePageLoading { get; set; } = false;

		public class AirableActiveActionItem
		{
			public string Id { get; set; }
			public bool favouriteStatus = false;
			public string Type { get; set; }
			public int Index { get; set; }
		}
		public AirableActiveActionItem ActiveActionItem;
		public void ActiveActionItemInitialize(AirableListChild item)
		{
			// The item is created before any output is set, because SetActionFavouriteStatus
			// passes ActiveActionItem.favouriteStatus by ref and would throw on a null item.
			ActiveActionItem = new AirableActiveActionItem()
			{
				Id = item.Id,
				favouriteStatus = item.FavouriteStatus,
				Type = item.Type,
				Index = item.Index
			};

			// Publishes the chosen item's name, description, artwork and favourite state, so all
			// action feedback outputs describe the new item.
			SetActionItemName(item.Name);
			SetActionItemDescription(item.Description);
			SetActionItemArtworkUri(item.ArtworkUri);
			SetActionFavouriteStatus(item.FavouriteStatus);
		}

		public void PrevPage()
		{
			DriverHub.DriverModule.airableService.PrevPage(cpId);
		}

		public void NextPage()
		{
			DriverHub.DriverModule.airableService.NextPage(cpId);
		}

		public void ActionPlayNow()
		{
			DriverHub.DriverModule.airableService.ActionPlayNow(cpId);
		}

		public void ActionFavouriteToggle()
		{
			DriverHub.DriverModule.airableService.ActionFavouriteToggle(cpId);
		}

		public void ContainerSelect(int val)
		{
			// Incoming numbers start at 1, so selecting 1 sends index 0 to the service; a value of
			// 0 would send -1.
			DriverHub.DriverModule.airableService.ContainerSelect(cpId, (val -1));
		}

		public void ItemSelect(int val)
		{
			DriverHub.DriverModule.airableService.ItemSelect(cpId, (val - 1));
		}

		public void ItemAction(int val)
		{
			// Looks up the browse child at val minus one, so val 2 picks key 1; BrowseList must
			// not be null.
			ActiveActionItemInitialize(BrowseList.Children[val-1]);
		}

		public void SearchSelect(int val)
		{
			DriverHub.DriverModule.airableService.SearchSelect(cpId, (val -1));
		}

		public void SearchAction(int val)
		{
			// Same one-based lookup, done against SearchList.
			ActiveActionItemInitialize(SearchList.Children[val-1]);
		}

		public void ActionSetToPin(int val)
		{
			// The one-based value is shifted down before forwarding: val 1 sends 0.
			DriverHub.DriverModule.airableService.ActionSetToPin(cpId, (val -1));
		}

/////////////////////////////////////////////////////////////////////
// Digital Log
		// AIRABLE_BROWSE_PREV_AVAILABLE
		public event EventHandler<DigitalEventArgs> PrevPageAvailable;
		public void SetPrevPageAvailable(bool val)
		{
			// Each digital setter hands its event and value to the inherited SetDigitalOutput
			// helper.
			SetDigitalOutput(PrevPageAvailable, val);
		}
		// AIRABLE_BROWSE_NEXT_AVAILABLE
		public event EventHandler<DigitalEventArgs> NextPageAvailable;
		public void SetNextPageAvailable(bool val)
		{
			SetDigitalOutput(NextPageAvailable, val);
		}

		// AIRABLE_BROWSE_ANY_CONTAINER_SELECTED
		public event EventHandler<DigitalEventArgs> AnyContainerSelected;
		public void SetAnyContainerSelected(bool val)
		{
			SetDigitalOutput(AnyContainerSelected, val);
		}

		// AIRABLE_ACTION_FAVOURITE
		public event EventHandler<DigitalEventArgs> ActionFavouriteStatus;
		public void SetActionFavouriteStatus(bool val)
		{
			// Passing the stored favourite field by ref lets the helper read or update the active
			// item's state; if ActiveActionItem is null, this throws NullReferenceException.
			SetDigitalOutput(ActionFavouriteStatus, val, ref ActiveActionItem.favouriteStatus);
		}

		// Array
		// EventHandler<DigitalArrayEventArgs>
		// AIRABLE_BROWSE_CONTAINER_SELECTED
		public event EventHandler<DigitalArrayEventArgs> ContainerSelected;
		public void SetContainerSelected(bool val, int index)
		{
			// Array setters pass the index to the helper unchanged.
			SetDigitalOutput(ContainerSelected, val, index);
		}
		// AIRABLE_BROWSE_ITEM_ACTION_VISIBLE
		public event EventHandler<DigitalArrayEventArgs> ItemActionVisible;
		public void SetItemActionVisible(bool val, int index)
		{
			SetDigitalOutput(ItemActionVisible, val, index);
		}

		// AIRABLE_SEARCH_ACTION_VISIBLE
		public event EventHandler<DigitalArrayEventArgs> SearchActionVisible;
		public void SetSearchActionVisible(bool val, int index)
		{
			SetDigitalOutput(SearchActionVisible, val, index);
		}

/////////////////////////////////////////////////////////////////////
// Analog Log
		// AIRABLE_BROWSE_NUM_CONTAINERS_FB
		public event EventHandler<AnalogEventArgs> NumberOfContainers;
		public void SetNumberOfContainers(int val)
		{
			// Each analog setter forwards its int count or page number to the inherited
			// SetAnalogOutput helper.
			SetAnalogOutput(NumberOfContainers, val);
		}

		// AIRABLE_BROWSE_NUM_ITEMS_FB
		public event EventHandler<AnalogEventArgs> NumberOfItems;
		public void SetNumberOfItems(int val)
		{
			SetAnalogOutput(NumberOfItems, val);
		}

		// AIRABLE_SEARCH_NUM_RESULTS_FB
		public event EventHandler<AnalogEventArgs> NumberOfSearchResults;
		public void SetNumberOfSearchResults(int val)
		{
			SetAnalogOutput(NumberOfSearchResults, val);
		}

		// AIRABLE_BROWSE_CURRENT_PG_FB
		public event EventHandler<AnalogEventArgs> CurrentPage;
		public void SetCurrentPage(int val)
		{
			SetAnalogOutput(CurrentPage, val);
		}

		// AIRABLE_BROWSE_MAX_PG_FB
		public event EventHandler<AnalogEventArgs> MaxPage;
		public void SetMaxPage(int val)
		{
			SetAnalogOutput(MaxPage, val);
		}

/////////////////////////////////////////////////////////////////////
// Serial Log

		// AIRABLE_BROWSE_PAGE_INFO_FB
		public event EventHandler<SerialEventArgs> PageInfo;
		public void SetPageInfo(string val)
		{
			// Serial setters forward their strings to the inherited SetStringOutput helper.
			SetStringOutput(PageInfo, val);
		}

		// AIRABLE_ACTION_ITEM_NAME_FB
		public event EventHandler<SerialEventArgs> ActionItemName;
		public void SetActionItemName(string val)
		{
			SetStringOutput(ActionItemName, val);
		}

		// AIRABLE_ACTION_ITEM_DESCRIPTION_FB
		public event EventHandler<SerialEventArgs> ActionItemDescription;
		public void SetActionItemDescription(string val)
		{
			SetStringOutput(ActionItemDescription, val);
		}
		
		// AIRABLE_ACTION_ARTWORK_URI_FB
		public event EventHandler<SerialEventArgs> ActionItemArtworkUri;
		public void SetActionItemArtworkUri(string val)
		{
			SetStringOutput(ActionItemArtworkUri, val);
		}

		// Array
		// EventHandler<SerialArrayEventArgs>

		// AIRABLE_BROWSE_CONTAINER_NAME_FB
		public event EventHandler<SerialArrayEventArgs> ContainerName;
		public void SetContainerName(string val, int index)
		{
			// Indexed serial setters pass the index unchanged alongside the text.
			SetStringOutput(ContainerName, val, index);
		}
		// AIRABLE_BROWSE_ITEM_NAME_FB
		public event EventHandler<SerialArrayEventArgs> ItemName;
		public void SetItemName(string val, int index)
		{
			SetStringOutput(ItemName, val, index);
		}
		// AIRABLE_BROWSE_ITEM_DESCRIPTION_FB
		public event EventHandler<SerialArrayEventArgs> ItemDescription;
		public void SetItemDescription(string val, int index)
		{
			SetStringOutput(ItemDescription, val, index);
		}
		// AIRABLE_BROWSE_ITEM_ARTWORK_URI_FB
		public event EventHandler<SerialArrayEventArgs> ItemArtworkUri;
		public void SetItemArtworkUri(string val, int index)
		{
			SetStringOutput(ItemArtworkUri, val, index);
		}

		// AIRABLE_SEARCH_NAME_FB
		public event EventHandler<SerialArrayEventArgs> SearchName;
		public void SetSearchName(string val, int index)
		{
			SetStringOutput(SearchName, val, index);
		}
		// AIRABLE_SEARCH_DESCRIPTION_FB
		public event EventHandler<SerialArrayEventArgs> SearchDescription;
		public void SetSearchDescription(string val, int index)
		{
			SetStringOutput(SearchDescription, val, index);
		}
		// AIRABLE_SEARCH_ARTWORK_URI_FB
		public event EventHandler<SerialArrayEventArgs> SearchArtworkUri;
		public void SetSearchArtworkUri(string val, int index)
		{
			SetStringOutput(SearchArtworkUri, val, index);
		}

/////////////////////////////////////////////////////////////////////
// Send Serial
		public void Search(string val)
		{
			// The search text goes to the service with cpId; no results come back through this
			// call.
			DriverHub.DriverModule.airableService.Search(cpId, val);
		}
	}
}
