/*
 * CPHub is a static registry and facade. It keeps one control point module per id, plus optional
 * Airable and Tidal service modules, in three dictionaries keyed by the same cpId string. Almost
 * every member looks its module up by that id and then forwards to it, so an unregistered id
 * throws KeyNotFoundException (the Airable and Tidal IsModuleLinked checks return false instead).
 * Nested static classes group the service operations: registration and linking by shared key,
 * browse containers, paged lists, search, collection, tab ids, and resets that push defaults
 * through the module setters. Paged views need calls in a set order: an initialize call creates
 * the list object and raises the module's Polling flag, a total call derives page counts, row
 * setters fill rows by index, and UpdatePageInfo moves between pages. IsPolling reads the Polling
 * flag and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PeldevioDriverSIMPLSharp.ServiceModules;

namespace PeldevioDriverSIMPLSharp
{
	/// <summary>
	/// Static, so all members share the three dictionaries below for the life of the process, and
	/// any registration is visible to every caller.
	/// </summary>
	public static class CPHub
	{
		/// <summary>
		/// This limit only triggers a logged warning in AddControlPoint. Registration still goes
		/// ahead past it.
		/// </summary>
		public const int MaxCPHub = 8;
		public static int IndexTally;
		/// <summary>
		/// Log tag for hub-level messages passed to Tools.log Print. Per-service methods log with
		/// the cpId instead.
		/// </summary>
		public const string cphub = "CPHub";
		/// <summary>
		/// Keyed by cpId. Duplicate ids are refused at registration. Airable and Tidal modules
		/// attach to a control point by using the same key, which LinkModules checks.
		/// </summary>
		public static Dictionary<string, ControlPointModule> ControlPointModules = new Dictionary<string, ControlPointModule>();
		/// <summary>
		/// Filled by Airable.AddModule. A key here with no matching control point key stays
		/// unlinked after LinkModules.
		/// </summary>
		public static Dictionary<string, AirableModule> AirableModules = new Dictionary<string, AirableModule>();
		/// <summary>
		/// Filled by Tidal.AddModule, either directly or through CPHub.AddModule.
		/// </summary>
		public static Dictionary<string, TidalModule> TidalModules = new Dictionary<string, TidalModule>();

        /// <summary>
        /// Forwards to Tidal.AddModule, which throws ServiceModuleRegisterException on a duplicate
        /// id. The exception reaches the caller, unlike AddControlPoint, which catches and logs its
        /// own duplicate error.
        /// </summary>
        public static void AddModule(TidalModule module)
        {
            Tidal.AddModule(module);
        }

        /// <summary>
        /// The count check only warns. With eight points already registered, Count() &gt;= 8 logs
        /// the warning and the ninth is still added. A duplicate id raises
        /// ControlPointRegisterException inside the try. The catch logs it, so the caller sees no
        /// exception, the dictionary keeps the first module, and the second module's Registered
        /// flag is left as it was.
        /// </summary>
        public static void AddControlPoint(ControlPointModule controlPoint)
        {
            Tools.log?.Print(cphub, "Adding control point <" + controlPoint.cpId + "> to system...");
            // Check count
            if (Count() >= MaxCPHub)
            {
                Tools.log?.Print(cphub, "WARNING: Maximum recommended number of control points reached");
            }
            // Register control point
            try
            {
                // Check for duplicate name on control point
                if (ControlPointModules.ContainsKey(controlPoint.cpId))
                {
                    throw new ControlPointRegisterException("A registered control point was found of the same name. Choose unqiue names for control points");
                }

                // Add runs before Registered is set, so a module is never flagged registered
                // without also being in the dictionary.
                ControlPointModules.Add(controlPoint.cpId, controlPoint);
                controlPoint.Registered = true;
                Tools.log?.Print(cphub, "Finished registering control point <" + controlPoint.cpId + ">");
            }
            catch (Exception e)
            {
                Tools.log?.Print(cphub, e.ToString());
            }
        }

		/// <summary>
		/// Looks up by position through LINQ ElementAt over the dictionary's enumeration. index
		/// must lie in 0..Count()-1, or ElementAt throws ArgumentOutOfRangeException. The broadcast
		/// header methods use it to visit every control point.
		/// </summary>
		public static string GetId(int index)
		{
			return ControlPointModules.ElementAt(index).Value.cpId;
		}

        /// <summary>
        /// Number of registered control points. Both the MaxCPHub warning and the broadcast loops
        /// bound themselves by it.
        /// </summary>
        public static int Count()
        {
            return ControlPointModules.Count();
        }
		#region CP 
		#region Control Point Module functions
		/// <summary>
		/// The selection getters and setters below read or write the named module property
		/// directly. An unknown cpId throws KeyNotFoundException from the dictionary indexer.
		/// </summary>
		public static string GetSelectedRoom(string cpId)
		{
			return ControlPointModules[cpId].SelectedRoom;
		}
        public static void SetSelectedRoom(string cpId, string val)
        {
            ControlPointModules[cpId].SelectedRoom = val;
        }
        public static string GetSelectedListeningRoom(string cpId)
        {
            return ControlPointModules[cpId].SelectedListeningRoom;
        }
        public static void SetSelectedListeningRoom(string cpId, string val)
        {
            ControlPointModules[cpId].SelectedListeningRoom = val;
        }
		public static string GetReselectionUdn(string cpId)
		{
			return ControlPointModules[cpId].ReselectionUdn;
		}
        public static void SetReselectionUdn(string cpId, string val)
        {
            ControlPointModules[cpId].ReselectionUdn = val;
        }
		public static string GetSelectedSourceDisplayName(string cpId)
		{
			return ControlPointModules[cpId].SelectedSourceDisplayName;
		}
        public static void SetSelectedSourceDisplayName(string cpId, string val)
        {
            ControlPointModules[cpId].SelectedSourceDisplayName = val;
        }
		public static string GetSelectedSourceSystemName(string cpId)
		{
			return ControlPointModules[cpId].SelectedSourceSystemName;
		}
        public static void SetSelectedSourceSystemName(string cpId, string val)
        {
            ControlPointModules[cpId].SelectedSourceSystemName = val;
        }
		public static string GetSelectedSourceType(string cpId)
		{
			return ControlPointModules[cpId].SelectedSourceType;
		}
        public static void SetSelectedSourceType(string cpId, string val)
        {
            ControlPointModules[cpId].SelectedSourceType = val;
        }

        /// <summary>
        /// Returns the module's DeviceLock value unchanged.
        /// </summary>
        public static string GetDeviceLockParam(string cpId)
        {
            return ControlPointModules[cpId].DeviceLock;
        }

        /// <summary>
        /// The token comes from the module. ResetVolumeTokenSource below forwards to the module's
        /// own reset for the same control point.
        /// </summary>
        public static CancellationToken GetVolumeToken(string cpId)
        {
            return ControlPointModules[cpId].GetVolumeToken();
        }

        public static void ResetVolumeTokenSource(string cpId)
        {
            ControlPointModules[cpId].ResetVolumeTokenSource();
        }


        /// <summary>
        /// Completion check for a pin load started by SetPinLoading. It returns true only when
        /// SourcesLoaded, TransportLoaded and MetadataLoaded are all set. On that call it clears
        /// PinLoading and all three flags, so an immediate second call returns false. Example:
        /// after SourcesLoaded and TransportLoaded alone it returns false and changes nothing. Once
        /// MetadataLoaded is also called, it returns true and enables every pin among 0-5 whose
        /// PinEmpty entry is false.
        /// </summary>
        public static bool IsPinFinishedLoading(string cpId)
        {
            if (ControlPointModules[cpId].SourcesLoaded && ControlPointModules[cpId].TransportLoaded && ControlPointModules[cpId].MetadataLoaded)
            {
                ControlPointModules[cpId].PinLoading = false;
                ControlPointModules[cpId].SourcesLoaded = false;
                ControlPointModules[cpId].MetadataLoaded = false;
                ControlPointModules[cpId].TransportLoaded = false;
                // Six pin slots are assumed, so PinEmpty must hold at least six entries. Empty
                // pins are left as they are, not switched off here.
                for (int i = 0; i < 6; i++)
                {
                    if (!ControlPointModules[cpId].PinEmpty[i])
                    {
                        SetPinAvailable(cpId, true, i);
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Marks a pin load as in progress and clears the three completion flags. Flags left over
        /// from an earlier load therefore cannot satisfy IsPinFinishedLoading.
        /// </summary>
        public static void SetPinLoading(string cpId)
        {
            ControlPointModules[cpId].PinLoading = true;
            ControlPointModules[cpId].SourcesLoaded = false;
            ControlPointModules[cpId].TransportLoaded = false;
            ControlPointModules[cpId].MetadataLoaded = false;
        }

        public static bool IsPinLoading(string cpId)
        {
            return ControlPointModules[cpId].PinLoading;
        }

        /// <summary>
        /// Each part of a pin load sets its own flag when it arrives. IsPinFinishedLoading does not
        /// care in which order the three flags are set.
        /// </summary>
        public static void SourcesLoaded(string cpId)
        {
            ControlPointModules[cpId].SourcesLoaded = true;
        }

        public static bool IsSourcesLoaded(string cpId)
        {
            return ControlPointModules[cpId].SourcesLoaded;
        }

        public static void TransportLoaded(string cpId)
        {
            ControlPointModules[cpId].TransportLoaded = true;
        }

        public static bool IsTransportLoaded(string cpId)
        {
            return ControlPointModules[cpId].TransportLoaded;
        }

        public static void MetadataLoaded(string cpId)
        {
            ControlPointModules[cpId].MetadataLoaded = true;
        }

        public static bool IsMetadataLoaded(string cpId)
        {
            return ControlPointModules[cpId].MetadataLoaded;
        }

        /// <summary>
        /// pinIndex indexes the module's PinEmpty array. IsPinFinishedLoading reads indexes 0-5
        /// from it.
        /// </summary>
        public static void SetPinEmpty(string cpId, bool val, int pinIndex)
        {
            ControlPointModules[cpId].PinEmpty[pinIndex] = val;
        }

        /// <summary>
        /// Queue and seek flags are direct property reads and writes on the module.
        /// </summary>
        public static bool IsQueueEmpty(string cpId)
        {
            return ControlPointModules[cpId].QueueEmpty;
        }

        public static void SetQueueEmpty(string cpId, bool val)
        {
            ControlPointModules[cpId].QueueEmpty = val;
        }

        public static bool IsSeekable(string cpId)
        {
            return ControlPointModules[cpId].Seekable;
        }

        public static void SetSeekable(string cpId, bool val)
        {
            ControlPointModules[cpId].Seekable = val;
        }

        /// <summary>
        /// Returns every control point display field to its idle default and calls the module's own
        /// Reset last. connected chooses the header text: true shows "Loading...", false shows
        /// "Disconnected". Transport, standby, mute, shuffle, repeat and metadata flags are set
        /// false and text fields emptied. Source and volume show "..." as placeholders.
        /// </summary>
        public static void Reset(string cpId, bool connected)
        {
            // Resets UI elements back to defaults
            Tools.log?.PrintCP(cpId, "Resetting control point...");

            if (connected)
            {
                CPHub.SetHeaderStatus(cpId, "Loading...");
            }
            else
            {
                CPHub.SetHeaderStatus(cpId, "Disconnected");
            }
            CPHub.SetSubHeaderStatus(cpId, "");
            CPHub.SetSourceStatus(cpId, "...");
            CPHub.SetVolumeStatus(cpId, "...");
            CPHub.SetMetadataLine1(cpId, "");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataAudioFormat(cpId, "");
            CPHub.SetMetadataSampleRate(cpId, "");
            CPHub.SetMetadataBitDepth(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
            CPHub.SetTimeElapsed(cpId, "");
            CPHub.SetTimeRemaining(cpId, "");
            CPHub.SetMediaProgress(cpId, 0);
            CPHub.SetStandbyStatus(cpId, false);
            CPHub.SetStandbyAvailable(cpId, false);
            CPHub.SetMuteStatus(cpId, false);
            CPHub.SetShuffleStatus(cpId, false);
            CPHub.SetRepeatStatus(cpId, false);
            CPHub.SetShuffleRepeatAvailable(cpId, false);
            CPHub.SetPlayStatus(cpId, false);
            CPHub.SetPauseStatus(cpId, false);
            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);
            CPHub.SetMetadataVisible(cpId, false);
            // Clears and disables all six pin slots, which also undoes pins that
            // IsPinFinishedLoading enabled.
            for (int i = 0; i < 6; i++)
            {
                CPHub.SetPinName(cpId, "", i);
                CPHub.SetPinArtworkUri(cpId, "", i);
                CPHub.SetPinAvailable(cpId, false, i);
            }

            // Room and source loop bounds come from DriverHub, so the rows cleared follow the
            // driver's maximums, not the counts in use.
            for (int i = 0; i < DriverHub.GetMaxRooms(); i++)
            {
                CPHub.SetRoomSelected(cpId, false, i);
            }
            for (int i = 0; i < DriverHub.GetMaxSources(); i++)
            {
                CPHub.SetSourceText(cpId, "", i);
            }
            // The source count goes to zero after the source texts are blanked, and the any-room
            // flag after every room row is deselected.
            CPHub.SetNumberOfSources(cpId, 0);
            CPHub.SetAnyRoomSelected(cpId, false);
            // The module's Reset runs after all the setters above, so nothing it restores is
            // overwritten by them.
            ControlPointModules[cpId].Reset();
        }

        // Module Set
        public static void SetHeaderStatus(string cpId, string val)
		{ 
			ControlPointModules[cpId].SetHeaderStatus(val); 
		}
		/// <summary>
		/// Writes the same header to every registered control point, walking positions 0..Count()-1
		/// and resolving each id with GetId. With no control points registered the loop does
		/// nothing.
		/// </summary>
		public static void SetHeaderStatus(string val)  // Used from main driver
		{
			for (int i = 0; i < Count(); i++)
			{
				SetHeaderStatus(GetId(i), val); 
			}
		} 
		public static void SetSubHeaderStatus(string cpId, string val)
		{ 
			ControlPointModules[cpId].SetSubHeaderStatus(val); 
		}
        /// <summary>
        /// Same broadcast pattern as SetHeaderStatus(string), applied to the sub header.
        /// </summary>
        public static void SetSubHeaderStatus(string val)  // Used from main driver
        {
            for (int i = 0; i < Count(); i++)
            {
                SetSubHeaderStatus(GetId(i), val);
            }
        }
        /// <summary>
        /// Each per-id setter from here on forwards to the module method of the same name. An
        /// unregistered cpId throws KeyNotFoundException before the module is reached.
        /// </summary>
        public static void SetSourceStatus(string cpId, string val)
		{
			ControlPointModules[cpId].SetSourceStatus(val);
		}
		/// <summary>
		/// Reset passes 0 here once all source text rows are blanked.
		/// </summary>
		public static void SetNumberOfSources(string cpId, int val)
		{
			ControlPointModules[cpId].SetNumberOfSources(val);
		}
        public static void SetStandbyStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetStandbyStatus(val);
        }
        public static void SetStandbyAvailable(string cpId, bool val)
        {
            ControlPointModules[cpId].SetStandbyAvailable(val);
        }
        public static void SetMuteStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetMuteStatus(val);
        }
        public static void SetVolumeStatus(string cpId, string val)
        {
            ControlPointModules[cpId].SetVolumeStatus(val);
        }
        public static void SetShuffleStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetShuffleStatus(val);
        }
        public static void SetRepeatStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetRepeatStatus(val);
        }
        public static void SetShuffleRepeatAvailable(string cpId, bool val)
        {
            ControlPointModules[cpId].SetShuffleRepeatAvailable(val);
        }
        public static void SetPlayStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetPlayStatus(val);
        }
        public static void SetPauseStatus(string cpId, bool val)
        {
            ControlPointModules[cpId].SetPauseStatus(val);
        }
        public static void SetPlayPauseAvailable(string cpId, bool val)
        {
            ControlPointModules[cpId].SetPlayPauseAvailable(val);
        }
            public static void SetSkipAvailable(string cpId, bool val)
        {
            ControlPointModules[cpId].SetSkipAvailable(val);
        }
        /// <summary>
        /// The getters below read back from the module, so a value written through the matching
        /// setter can be read here.
        /// </summary>
        public static bool GetSkipAvailable(string cpId)
        {
            return ControlPointModules[cpId].GetSkipAvailable();
        }
        public static int GetMediaProgress(string cpId)
        {
            return ControlPointModules[cpId].GetMediaProgress();
        }
        public static void SetMediaProgress(string cpId, int val)
        {
            ControlPointModules[cpId].SetMediaProgress(val);
        }
        public static string GetTimeElapsed(string cpId)
        {
            return ControlPointModules[cpId].GetTimeElapsed();
        }
        public static void SetTimeElapsed(string cpId,  string val)
        {
            ControlPointModules[cpId].SetTimeElapsed(val);
        }
        public static string GetTimeRemaining(string cpId)
        {
            return ControlPointModules[cpId].GetTimeRemaining();
        }
        public static void SetTimeRemaining(string cpId, string val)
        {
            ControlPointModules[cpId].SetTimeRemaining(val);
        }
        public static string GetMetadataLine1(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataLine1();
        }
        public static void SetMetadataLine1(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataLine1(val);
        }
        public static string GetMetadataLine2(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataLine2();
        }
        public static void SetMetadataLine2(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataLine2(val);
        }
        public static string GetMetadataLine3(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataLine3();
        }
        public static void SetMetadataLine3(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataLine3(val);
        }
        public static string GetMetadataArtworkUri(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataArtworkUri();
        }
        public static void SetMetadataArtworkUri(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataArtworkUri(val);
        }
        public static string GetMetadataAudioFormat(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataAudioFormat();
        }
        public static void SetMetadataAudioFormat(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataAudioFormat(val);
        }
        public static string GetMetadataSampleRate(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataSampleRate();
        }
        public static void SetMetadataSampleRate(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataSampleRate(val);
        }
        public static string GetMetadataBitDepth(string cpId)
        {
            return ControlPointModules[cpId].GetMetadataBitDepth();
        }
        public static void SetMetadataBitDepth(string cpId, string val)
        {
            ControlPointModules[cpId].SetMetadataBitDepth(val);
        }
        public static void SetMetadataVisible(string cpId, bool val)
        {
            ControlPointModules[cpId].SetMetadataVisible(val);
        }
			/// <summary>
			/// index is passed straight through. Reset and IsPinFinishedLoading use pin indexes
			/// 0-5.
			/// </summary>
			public static void SetPinAvailable(string cpId, bool val, int index)
		{
			ControlPointModules[cpId].SetPinAvailable(val, index);
		}
        
        public static void SetPinName(string cpId, string val, int index)
        {
            ControlPointModules[cpId].SetPinName(val, index);
        }
        public static string GetPinArtworkUri(string cpId, int pinIndex)
        {
            return ControlPointModules[cpId].GetPinArtworkUri(pinIndex);
        }
        public static void SetPinArtworkUri(string cpId, string val, int index)
        {
            ControlPointModules[cpId].SetPinArtworkUri(val, index);
        }
        public static void SetAnyRoomSelected(string cpId, bool val)
        {
            ControlPointModules[cpId].SetAnyRoomSelected(val);
        }
        /// <summary>
        /// The room index range matches the DriverHub.GetMaxRooms bound that Reset clears.
        /// </summary>
        public static void SetRoomSelected(string cpId, bool val, int index)
        {
            ControlPointModules[cpId].SetRoomSelected(val, index);
        }
        public static void SetSourceSelected(string cpId, bool val, int index)
		{
			ControlPointModules[cpId].SetSourceSelected(val, index);
		}
		/// <summary>
		/// The source index range matches the DriverHub.GetMaxSources bound that Reset clears.
		/// </summary>
		public static void SetSourceText(string cpId, string val, int index)
		{
			ControlPointModules[cpId].SetSourceText(val, index);
		}
		#endregion
		#endregion

		/// <summary>
		/// Airable service operations keyed by the same cpId as the control point they serve.
		/// </summary>
		public static class Airable
		{
			public const string Service = "Airable";
			/// <summary>
			/// Row count for every Airable browse and search view. It is also the page size in
			/// ListSetTotal and the bound of every clear loop.
			/// </summary>
			public const int MaxLines = 20;
			/// <summary>
			/// A duplicate id throws ServiceModuleRegisterException out of this method, and nothing
			/// is added. No control point needs to exist yet; LinkModules makes that check later.
			/// </summary>
			public static void AddModule(AirableModule airableModule)
			{
				Tools.log?.Print(cphub, "Adding airable service module with name <" + airableModule.cpId + "> to system...");
				if (AirableModules.ContainsKey(airableModule.cpId))
				{
					throw new ServiceModuleRegisterException("A registered airable module was found of the same name. Choose unqiue names for control points");
				}
				AirableModules.Add(airableModule.cpId, airableModule);
				airableModule.Registered = true;
				Tools.log?.Print(cphub, "Finished registering airable service module <" + airableModule.cpId + ">");
			}
			// Link Airable Modules to a control point if names match
			public static void LinkModules()
			{
				// Walks every Airable module by position and sets Linked only when a control point
				// with the same key is registered. Misses are logged and skipped with Linked left
				// unchanged. A module whose control point is registered after this runs stays
				// unlinked until LinkModules is called again.
				for (int i = 0; i < AirableModules.Count(); i++)
				{
					var currentAirable = AirableModules.ElementAt(i);
					var name = currentAirable.Key;
					if (!ControlPointModules.ContainsKey(name))
					{
						Tools.log?.Print(cphub, "ERROR: No registered control point found where the name/ID matches that of the airable module: <" + name + ">");
						continue;
					}
					else
					{
						Tools.log?.Print(cphub, "Control point module found with matching name/ID for airable module <" + name + ">. Linking...");
					}
					AirableModules[name].Linked = true;
				}
			}
			/// <summary>
			/// Returns false for an unknown id rather than throwing. Otherwise it returns the
			/// module's Registered flag.
			/// </summary>
			public static bool IsModuleLinked(string cpId)
			{
				return AirableModules.ContainsKey(cpId) && AirableModules[cpId].Registered;
			}
			/// <summary>
			/// Reads and clears the flag: returns true once after ListInitialize or
			/// ResultsInitialize raised Polling, then false until one of them runs again. Example:
			/// ListInitialize, then IsPolling gives true, and the next IsPolling gives false.
			/// </summary>
			public static bool IsPolling(string cpId)
			{
				if (AirableModules[cpId].Polling)
				{
					AirableModules[cpId].Polling = false;
					return true;
				}
				return false;
			}
			// Selected Room functions
			public static string GetSelectedRoom(string cpId)
			{
				// Stored on the Airable module, separate from the control point's own selected
				// room.
				return AirableModules[cpId].SelectedRoom;
			}
			public static void SetSelectedRoom(string cpId, string room)
			{
				AirableModules[cpId].SelectedRoom = room;
			}
			// Available functions
			public static void SetAvailable(string cpId, bool available)
			{
				// Stores the flag on the module. Nothing in this file reads it back.
				AirableModules[cpId].Available = available;
			}
			// Active functions
			public static bool IsActive(string cpId)
			{
				return AirableModules[cpId].Active;
			}
			public static void SetActive(string cpId, bool active)
			{
				AirableModules[cpId].Active = active;
			}
			// ServiceId functions
			public static void ServiceInitialize(string cpId, string airableServiceId)
			{
				// Passes the service id to the module's Initialize. The getters below read the
				// module's ServiceId, BrowseTag and SearchTag properties.
				AirableModules[cpId].Initialize(airableServiceId);
			}
			public static string GetServiceId(string cpId)
			{
				return AirableModules[cpId].ServiceId;
			}
			public static string GetBrowseTag(string cpId)
			{
				return AirableModules[cpId].BrowseTag;
			}
			public static string GetSearchTag(string cpId)
			{
				return AirableModules[cpId].SearchTag;
			}

			/// <summary>
			/// Clears browse state through AirableBrowse.Reset first. It then zeroes the search
			/// result count and page controls and blanks every one of the MaxLines container, item
			/// and search rows. Container and item rows are blanked by both passes.
			/// </summary>
			public static void Reset(string cpId)
			{
				// Browse reset also clears the browse loading flag and page counters, which this
				// method does not set itself.
				AirableBrowse.Reset(cpId);
				AirableModules[cpId].SetNumberOfSearchResults(0);
				AirableModules[cpId].SetPrevPageAvailable(false);
				AirableModules[cpId].SetNextPageAvailable(false);
				AirableModules[cpId].SetPageInfo("");
				for (int i = 0; i < MaxLines; i++)
				{
					AirableModules[cpId].SetContainerName("", i);
					AirableModules[cpId].SetContainerSelected(false, i);
					AirableModules[cpId].SetItemName("", i);
					AirableModules[cpId].SetItemDescription("", i);
					AirableModules[cpId].SetItemArtworkUri("", i);
					AirableModules[cpId].SetItemActionVisible(false, i);
					AirableModules[cpId].SetSearchName("", i);
					AirableModules[cpId].SetSearchDescription("", i);
					AirableModules[cpId].SetSearchArtworkUri("", i);
					AirableModules[cpId].SetSearchActionVisible(false, i);
				}
			}
		}

        /// <summary>
        /// Reads the module's ActiveActionItem, the entry an action is aimed at. If that property
        /// is null, these getters throw NullReferenceException.
        /// </summary>
        public static class AirableActions
        {
            // Return item data
            public static string GetItemId(string cpId)
            {
                return AirableModules[cpId].ActiveActionItem.Id;
            }
            public static string GetItemType(string cpId)
            {
                return AirableModules[cpId].ActiveActionItem.Type;
            }
            public static int GetItemIndex(string cpId)
            {
                return AirableModules[cpId].ActiveActionItem.Index;
            }
            // Favourite status functions
            public static bool GetItemFavouriteStatus(string cpId)
            {
                // Reads the item's lowercase favouriteStatus field.
                return AirableModules[cpId].ActiveActionItem.favouriteStatus;
            }
            public static void SetItemFavouriteStatus(string cpId, bool favouriteStatus)
            {
                // Writes through the module's SetActionFavouriteStatus rather than assigning the
                // field here.
                AirableModules[cpId].SetActionFavouriteStatus(favouriteStatus);
            }
        }

		/// <summary>
		/// Airable browse view. Containers sit in an array sized by ContainersInitialize; the one
		/// open list, BrowseList, keeps its rows in a Children dictionary keyed by row index.
		/// </summary>
		public static class AirableBrowse
		{
			// Initialize browse containers
			public static void ContainersInitialize(string cpId, int containerCount)
			{
				// Publishes the container count, then replaces BrowseContainers with a new array
				// of containerCount slots, dropping the old ones. SetContainer indexes must then
				// lie in 0..containerCount-1.
				Tools.log?.Print(cpId, "Initializing airable containers...");
				AirableModules[cpId].SetNumberOfContainers(containerCount);
				AirableModules[cpId].BrowseContainers = new AirableModule.AirableContainer[containerCount];
			}
			// Clear All Containers
			public static void ContainersClear(string cpId)
			{
				// Blanks and deselects all MaxLines container rows, however many containers exist.
				// The BrowseContainers array is left untouched.
				for (int i = 0; i < Airable.MaxLines; i++)
				{
					SetContainerSelected(cpId, false, i);
					SetContainerName(cpId, "", i);
				}
			}

			/// <summary>
			/// Stores id and name in the array slot and shows the name on that row. An index
			/// outside the initialized array throws IndexOutOfRangeException.
			/// </summary>
			public static void SetContainer(string cpId, string id, string name, int index)
			{
				AirableModules[cpId].BrowseContainers[index] = new AirableModule.AirableContainer { ContainerId = id, Name = name };
				SetContainerName(cpId, name, index);
			}
			public static string GetContainerId(string cpId, int containerIndex)
			{
				// Reads back what SetContainer stored in that slot.
				return AirableModules[cpId].BrowseContainers[containerIndex].ContainerId;
			}
			public static string GetContainerName(string cpId, int containerIndex)
			{
				return AirableModules[cpId].BrowseContainers[containerIndex].Name;
			}
			public static void UnhighlightContainers(string cpId)
			{
				for (int i = 0; i < Airable.MaxLines; i++)
				{
					SetContainerSelected(cpId, false, i);
				}
			}
			/// <summary>
			/// Single selection: all MaxLines highlights are cleared first, so exactly the
			/// requested row is highlighted afterwards.
			/// </summary>
			public static void HighlightContainer(string cpId, int containerIndex)
			{
				UnhighlightContainers(cpId);
				SetContainerSelected(cpId, true, containerIndex);
			}
			// PageLoading functions
			public static bool GetPageLoading(string cpId)
			{
				return AirableModules[cpId].BrowsePageLoading;
			}
			public static void SetPageLoading(string cpId, bool pageLoading)
			{
				AirableModules[cpId].BrowsePageLoading = pageLoading;
			}
			// List functions
			public static void ListInitialize(string cpId, string containerId)
			{
				AirableModules[cpId].Polling = true;
				AirableBrowse.SetPageInfo(cpId, "");
				AirableBrowse.SetPrevPageAvailable(cpId, false);
				AirableBrowse.SetNextPageAvailable(cpId, false);
				AirableModules[cpId].BrowseList = new AirableModule.AirableBrowseList
				{
					Id = containerId,
					CurrentPage = 0,
					Children = new Dictionary<int, AirableModule.AirableListChild>()
				};
			}
			public static int ListGetTotal(string cpId)
			{
				// Returns 0 when no list exists yet, so callers may ask before ListInitialize
				// without a null check.
				if (AirableModules[cpId].BrowseList == null || AirableModules[cpId].BrowseList.Total == 0)
				{
					return 0;
				}
				return AirableModules[cpId].BrowseList.Total;
			}
			/// <summary>
			/// Needs BrowseList from ListInitialize, otherwise it throws NullReferenceException. It
			/// turns a total item count into a zero-based last-page index at MaxLines rows per
			/// page.
			/// </summary>
			public static void ListSetTotal(string cpId, int totalItems)
			{
				AirableModules[cpId].BrowseList.Total = totalItems;
				// Worked examples. 45 items: 45/20 = 2 with remainder 5, so MaxPage is 2 (three
				// pages). 40 items: 2 with remainder 0, lowered to 1 (two pages). 0 items: MaxPage
				// 0, one empty page.
				int maxPage = totalItems / Airable.MaxLines;
				if (totalItems > 0 && (totalItems % Airable.MaxLines) == 0)
				{
					maxPage = maxPage - 1;
				}
				AirableModules[cpId].BrowseList.MaxPage = maxPage;
				// The module receives the one-based page count, MaxPage + 1, while BrowseList
				// keeps the zero-based index.
				AirableBrowse.SetMaxPage(cpId, maxPage + 1);
				// CurrentPage is still 0 from ListInitialize, so 45 items show "Page 1 of 3".
				string pageInfo = String.Format("Page {0} of {1}", AirableModules[cpId].BrowseList.CurrentPage + 1, AirableModules[cpId].BrowseList.MaxPage + 1);
				AirableBrowse.SetPageInfo(cpId, pageInfo);
				// GetMaxPage reads the zero-based BrowseList.MaxPage, so Next is enabled only when
				// there is more than one page. Nothing here turns it off; ListInitialize turned it
				// off earlier.
				if (AirableBrowse.GetMaxPage(cpId) > 0)
				{
					AirableBrowse.SetNextPageAvailable(cpId, true);
				}
			}
			/// <summary>
			/// Sets the item count to zero, then blanks name, description and artwork on all
			/// MaxLines rows. BrowseList and its Children are kept, so row data can still be read
			/// by index.
			/// </summary>
			public static void ListClear(string cpId)
			{
				AirableBrowse.SetPageSize(cpId, 0);
				for (int i = 0; i < Airable.MaxLines; i++)
				{
					AirableBrowse.SetItemName(cpId, "", i);
					AirableBrowse.SetItemDescription(cpId, "", i);
					AirableBrowse.SetItemArtworkUri(cpId, "", i);
				}
			}
			public static string GetActiveContainerId(string cpId)
			{
				// Throws NullReferenceException before ListInitialize; IsContainerActive reports
				// whether a list exists.
				return AirableModules[cpId].BrowseList.Id;
			}
			public static bool IsContainerActive(string cpId)
			{
				return AirableModules[cpId].BrowseList != null;
			}
			/// <summary>
			/// Replaces by index. Any Children entry at itemIndex is removed first, so Add never
			/// meets a duplicate key and an index can be written again. The row is tagged Type
			/// "item", and Index records its position.
			/// </summary>
			public static void SetListItem(string cpId, string id, string @class, string name, string description, string artworkUri, bool favouriteStatus, int itemIndex)
			{
				if (AirableModules[cpId].BrowseList.Children.ContainsKey(itemIndex))
				{
					AirableModules[cpId].BrowseList.Children.Remove(itemIndex);
				}
				AirableModules[cpId].BrowseList.Children.Add(itemIndex, new AirableModule.AirableListChild
				{
					Id = id,
					Class = @class,
					Name = name,
					Description = description,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Type = "item",
					Index = itemIndex
				});
				// The row's action button shows only when the class is exactly
				// "md.station.airable"; any other class hides it on that row.
				AirableModules[cpId].SetItemActionVisible(@class ==  "md.station.airable", itemIndex);
				AirableBrowse.SetItemName(cpId, name, itemIndex);
				AirableBrowse.SetItemDescription(cpId, description, itemIndex);
				AirableBrowse.SetItemArtworkUri(cpId, artworkUri, itemIndex);
			}
			/// <summary>
			/// page is zero-based. It is stored as is, sent to the module as page + 1, and shown as
			/// "Page {page+1} of {MaxPage+1}". Example: page 1 with MaxPage 2 shows "Page 2 of 3".
			/// The prev and next buttons are not changed here.
			/// </summary>
			public static void UpdatePageInfo(string cpId, int page)
			{
				AirableModules[cpId].BrowseList.CurrentPage = page;
				AirableBrowse.SetCurrentPage(cpId, page + 1);
				AirableBrowse.SetPageInfo(cpId, String.Format("Page {0} of {1}", AirableModules[cpId].BrowseList.CurrentPage + 1, AirableModules[cpId].BrowseList.MaxPage + 1));
			}
			// Return Data from ActiveListItem
			public static string GetItemClass(string cpId, int itemIndex)
			{
				// Looks the row up in Children. An index never set throws KeyNotFoundException.
				return AirableModules[cpId].BrowseList.Children[itemIndex].Class;
			}
			public static string GetItemId(string cpId, int itemIndex)
			{
				return AirableModules[cpId].BrowseList.Children[itemIndex].Id;
			}
			// Favourite functions
			public static bool GetItemFavouriteStatus(string cpId, int itemIndex)
			{
				return AirableModules[cpId].BrowseList.Children[itemIndex].FavouriteStatus;
			}
			public static void SetItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
			{
				// Changes only the stored row record; no display setter is called.
				AirableModules[cpId].BrowseList.Children[itemIndex].FavouriteStatus = favouriteStatus;
			}

            /// <summary>
            /// Clears the loading flag, page buttons, counts and page text, then blanks container
            /// and list rows. BrowseList and BrowseContainers are not nulled, so IsContainerActive
            /// can still return true after a reset.
            /// </summary>
            public static void Reset(string cpId)
            {
                AirableModules[cpId].BrowsePageLoading = false;
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                SetNumberOfContainers(cpId, 0);
                SetCurrentPage(cpId, 0);
                SetMaxPage(cpId, 0);
                SetPageInfo(cpId, "");

                ContainersClear(cpId);
                ListClear(cpId);
            }

            // Module Set - Browse
            public static void SetPrevPageAvailable(string cpId, bool val)
            {
                AirableModules[cpId].SetPrevPageAvailable(val);
            }
            public static void SetNextPageAvailable(string cpId, bool val)
            {
                AirableModules[cpId].SetNextPageAvailable(val);
            }
            public static void SetNumberOfContainers(string cpId, int pageItems)
            {
                AirableModules[cpId].SetNumberOfContainers(pageItems);
            }
            public static int GetCurrentPage(string cpId)
            {
                // Returns the zero-based page held in BrowseList, whereas SetCurrentPage below
                // pushes the one-based number to the module; the two are not inverses.
                return AirableModules[cpId].BrowseList.CurrentPage;
            }
            public static void SetCurrentPage(string cpId, int val)
			{
				AirableModules[cpId].SetCurrentPage(val);
			}
			public static int GetMaxPage(string cpId)
			{
				// Zero-based index from BrowseList. SetMaxPage receives the one-based count.
				return AirableModules[cpId].BrowseList.MaxPage;
			}
			public static void SetMaxPage(string cpId, int val)
			{
				AirableModules[cpId].SetMaxPage(val);
			}
			public static void SetPageSize(string cpId, int val)
			{
				// Forwards to the module's SetNumberOfItems; ListClear passes 0.
				AirableModules[cpId].SetNumberOfItems(val);
			}
			public static void SetPageInfo(string cpId, string val)
			{
				AirableModules[cpId].SetPageInfo(val);
			}
			public static void SetContainerSelected(string cpId, bool val, int index)
			{
				AirableModules[cpId].SetContainerSelected(val, index);
			}
			public static void SetItemActionVisible(string cpId, bool val, int index)
			{
				AirableModules[cpId].SetItemActionVisible(val, index);
			}
			public static void SetContainerName(string cpId, string val, int index)
			{
				AirableModules[cpId].SetContainerName(val, index);
			}
			public static void SetItemName(string cpId, string val, int index)
			{
				AirableModules[cpId].SetItemName(val, index);
			}
			public static void SetItemDescription(string cpId, string val, int index)
			{
				AirableModules[cpId].SetItemDescription(val, index);
			}
			public static void SetItemArtworkUri(string cpId, string val, int index)
			{
				AirableModules[cpId].SetItemArtworkUri(val, index);
			}
		}

		/// <summary>
		/// Airable search results, held in SearchList.Children keyed by row index in the same way
		/// as the browse list, without page tracking.
		/// </summary>
		public static class AirableSearch
		{
			// Search Input - Results functions
			public static void ResultsInitialize(string cpId)
			{
				// Raises Polling so IsPolling reports the new search once, then replaces
				// SearchList with an empty set of children.
				AirableModules[cpId].Polling = true;
				AirableModules[cpId].SearchList = new AirableModule.AirableSearchList()
				{
					Children = new Dictionary<int, AirableModule.AirableListChild>()
				};
			}
			public static void ResultsClear(string cpId)
			{
				// Blanks text and artwork and hides the action button on all MaxLines rows.
				// SearchList stays intact.
				for (int i = 0; i < Airable.MaxLines; i++)
				{
					SetName(cpId, "", i);
					SetDescription(cpId, "", i);
					SetArtworkUri(cpId, "", i);
					SetActionVisible(cpId, false, i);
				}
			}
			/// <summary>
			/// Same replace-by-index pattern as AirableBrowse.SetListItem. Rows are tagged Type
			/// "search", and the action button shows only for class "md.station.airable".
			/// </summary>
			public static void SetResult(string cpId, string id, string @class, string name, string description, string artworkUri, bool isFavourite, int index)
			{
				if (AirableModules[cpId].SearchList.Children.ContainsKey(index))
				{
					AirableModules[cpId].SearchList.Children.Remove(index);
				}
				AirableModules[cpId].SearchList.Children.Add(index, new AirableModule.AirableListChild
				{
					Id = id,
					Class = @class,
					Name = name,
					Description = description,
					ArtworkUri = artworkUri,
					FavouriteStatus = isFavourite,
					Type = "search",
					Index = index
				});
				AirableModules[cpId].SetSearchActionVisible(@class == "md.station.airable", index);
				AirableSearch.SetName(cpId, name, index);
				AirableSearch.SetDescription(cpId, description, index);
				AirableSearch.SetArtworkUri(cpId, artworkUri, index);
			}
			// Return data from Search Data
			public static string GetClass(string cpId, int searchIndex)
			{
				// Throws NullReferenceException before ResultsInitialize and KeyNotFoundException
				// for a row that was never set.
				return AirableModules[cpId].SearchList.Children[searchIndex].Class;
			}
			public static string GetId(string cpId, int searchIndex)
			{
				return AirableModules[cpId].SearchList.Children[searchIndex].Id;
			}
			// Favourite functions
			public static void SetFavouriteStatus(string cpId, int searchIndex, bool favouriteStatus)
			{
				// Changes only the stored row record; no display setter is called.
				AirableModules[cpId].SearchList.Children[searchIndex].FavouriteStatus = favouriteStatus;
			}
			public static void SetNumberOfResults(string cpId, int val)
			{
				AirableModules[cpId].SetNumberOfSearchResults(val);
			}
			public static void SetActionVisible(string cpId, bool val, int index)
			{
				AirableModules[cpId].SetSearchActionVisible(val, index);
			}
			public static void SetName(string cpId, string val, int index)
			{
				AirableModules[cpId].SetSearchName(val, index);
			}
			public static void SetDescription(string cpId, string val, int index)
			{
				AirableModules[cpId].SetSearchDescription(val, index);
			}
			public static void SetArtworkUri(string cpId, string val, int index)
			{
				AirableModules[cpId].SetSearchArtworkUri(val, index);
			}
		}



        // ////////////////////////////////////////////////////////////////////////////////////////////////// //
        // TIDAL FUNCTIONS                                                                                    //
        // ////////////////////////////////////////////////////////////////////////////////////////////////// //
        #region TIDAL
        public static class Tidal
		{
			/// <summary>
			/// Tidal service operations keyed by the same cpId as the control point.
			/// </summary>
			public const String Service = "Tidal";
			/// <summary>
			/// Row count for every Tidal view and the page size used by all three Tidal paging
			/// calculations.
			/// </summary>
			public const int MaxLines = 20;
			// Initialize method
			public static void AddModule(TidalModule tidalModule)
			{
				// A duplicate id throws ServiceModuleRegisterException out of this method, and
				// nothing is added.
				Tools.log?.Print(cphub, "Adding tidal service module with name <" + tidalModule.cpId + "> to system...");
				if (TidalModules.ContainsKey(tidalModule.cpId))
				{
					throw new ServiceModuleRegisterException("A registered tidal module was found of the same name. Choose unqiue names for control points");
				}
				TidalModules.Add(tidalModule.cpId, tidalModule);
				tidalModule.Registered = true;
				Tools.log?.Print(cphub, "Finished registering tidal service module <" + tidalModule.cpId + ">");
			}
			// Link Tidal Modules to a control point if names match
			public static void LinkModules()
			{
				// Same linking pass as Airable.LinkModules: a module is marked Linked only when a
				// control point of the same key exists, and misses are logged and skipped.
				for(int i = 0; i < TidalModules.Count(); i++)
				{
					var currentTidal = TidalModules.ElementAt(i);
					var name = currentTidal.Key;
					if(!ControlPointModules.ContainsKey(name))
					{
						Tools.log?.Print(cphub, "ERROR: No registered control point found where the name/ID matches that of the tidal module: <" + name + ">");
						continue;
					}
					else
					{
						Tools.log?.Print(cphub, "Control point module found with matching name/ID for tidal module <" + name + ">. Linking...");
					}
					TidalModules[name].Linked = true;
				}
			}
			public static bool IsModuleLinked(string cpId)
			{
				// Returns false for an unknown id rather than throwing. Otherwise it returns the
				// module's Registered flag.
				return TidalModules.ContainsKey(cpId) && TidalModules[cpId].Registered;
			}
			public static bool IsPolling(string cpId)
			{
				// Reads and clears the flag. It is raised by TidalBrowse.ListInitialize,
				// TidalCollection.Initialize and TidalSearch.ListInitialize, and cleared without
				// being reported by Tidal.Reset.
				if (TidalModules[cpId].Polling)
				{
					TidalModules[cpId].Polling = false;
					return true;
				}
				return false;
			}
			// Selected Room functions
			public static string GetSelectedRoom(string cpId)
			{
				return TidalModules[cpId].SelectedRoom;
			}
			public static void SetSelectedRoom(string cpId, string room)
			{
				TidalModules[cpId].SelectedRoom = room;
			}
			// Available functions
			public static void SetAvailable(string cpId, bool available)
			{
				TidalModules[cpId].Available = available;
			}
			// Active functions
			public static bool IsActive(string cpId)
			{
				return TidalModules[cpId].Active;
			}
			public static void SetActive(string cpId, bool active)
			{
				TidalModules[cpId].Active = active;
			}
			// ServiceId functions
			public static void ServiceInitialize(string cpId, string tidalServiceId)
			{
				// Passes the service id to the module's Initialize. The tag getters below read the
				// module's TabsTag, BrowseTag, CollectionTag and SearchTag.
				TidalModules[cpId].Initialize(tidalServiceId);
			}
			public static string GetServiceId(string cpId)
			{
				return TidalModules[cpId].ServiceId;
			}
			public static string GetTabsTag(string cpId)
			{
				return TidalModules[cpId].TabsTag;
			}
			public static string GetBrowseTag(string cpId)
			{
				return TidalModules[cpId].BrowseTag;
			}
			public static string GetCollectionTag(string cpId)
			{
				return TidalModules[cpId].CollectionTag;
			}
			public static string GetSearchTag(string cpId)
			{
				return TidalModules[cpId].SearchTag;
			}
			public static void Reset(string cpId)
			{
				// Polling is cleared first, so a list opened before the reset is not reported by
				// IsPolling afterwards.
				TidalModules[cpId].Polling = false;
				// Sub-view resets run in this order: tab ids, browse, collection, search. Each one
				// clears its own display and page state, but none of them nulls its list object.
				TidalTabs.Reset(cpId);
				TidalBrowse.Reset(cpId);
				TidalCollection.Reset(cpId);
				TidalSearch.Reset(cpId);
			}
		}

        /// <summary>
        /// Reads the module's ActiveActionItem. Its FavouriteStatus is nullable, so
        /// GetItemFavouriteStatus can return null.
        /// </summary>
        public static class TidalActions
        {
            // Return action data
            public static string GetItemId(string cpId)
            {
                return TidalModules[cpId].ActiveActionItem.Id;
            }
            public static string GetItemSource(string cpId)
            {
                return TidalModules[cpId].ActiveActionItem.Source;
            }
            public static int GetItemIndex(string cpId)
            {
                return TidalModules[cpId].ActiveActionItem.Index;
            }
            // Favourite status functions
            public static bool? GetItemFavouriteStatus(string cpId)
            {
                return TidalModules[cpId].ActiveActionItem.FavouriteStatus;
            }
            public static void SetItemFavouriteStatus(string cpId, bool favouriteStatus)
            {
                // Updates the stored record first, then pushes the value through
                // SetActionsFavouriteStatus, so the record and the display agree.
                TidalModules[cpId].ActiveActionItem.FavouriteStatus = favouriteStatus;
                TidalModules[cpId].SetActionsFavouriteStatus(favouriteStatus);
            }
        }

		/// <summary>
		/// Tidal browse view. It has a container array, a BrowseStack of containers navigated into
		/// (last entry is current), and an open BrowseList. That list's Children holds track rows
		/// and collection rows in one dictionary keyed by row index.
		/// </summary>
		public static class TidalBrowse
		{
			// Initialize browse containers
			public static void ContainersInitialize(string cpId, int containerCount)
			{
				Tools.log?.Print(cpId, "Initializing tidal containers...");
				// Publishes the count through the wrapper, then replaces BrowseContainers with
				// containerCount new slots. SetContainer indexes must fall within that count.
				SetNumberOfContainers(cpId, containerCount);
				TidalModules[cpId].BrowseContainers = new TidalModule.TidalContainer[containerCount];
			}
			// Clear All Containers
			public static void ContainersClear(string cpId)
			{
				// Blanks and deselects all MaxLines rows; the container array is left untouched.
				for(int i = 0; i < Tidal.MaxLines; i++)
				{
					SetContainerSelected(cpId, false, i);
					SetContainerName(cpId, "", i);
				}
			}
			public static void SetContainer(string cpId, string id, string name, string @class, int index)
			{
				// An index outside the initialized array throws IndexOutOfRangeException.
				TidalModules[cpId].BrowseContainers[index] = new TidalModule.TidalContainer { Id = id, Name = name, Class = @class };
				SetContainerName(cpId, name, index);
			}
			public static string GetContainerName(string cpId, int containerIndex)
			{
				return TidalModules[cpId].BrowseContainers[containerIndex].Name;
			}
			public static string GetContainerId(string cpId, int containerIndex)
			{
				return TidalModules[cpId].BrowseContainers[containerIndex].Id;
			}
			public static string GetContainerClass(string cpId, int containerIndex)
			{
				return TidalModules[cpId].BrowseContainers[containerIndex].Class;
			}
			public static void UnhighlightContainers(string cpId)
			{
				for (int i = 0; i < Tidal.MaxLines; i++)
				{
					SetContainerSelected(cpId, false, i);
				}
			}
			/// <summary>
			/// Single selection, as in the Airable version: clear all MaxLines rows, then highlight
			/// one.
			/// </summary>
			public static void HighlightContainer(string cpId, int containerIndex)
			{
				UnhighlightContainers(cpId);
				SetContainerSelected(cpId, true, containerIndex);
			}
			/// <summary>
			/// Appends a container as the new top. MoveUpBrowseStack and
			/// UpdatePreviousContainerName treat the last entry as the current one.
			/// </summary>
			public static void AddContainerToStack(string cpId, string containerName, string id, string @class)
			{
				TidalModules[cpId].BrowseStack.Add(new TidalModule.TidalContainer
				{
					Name = containerName,
					Id = id,
					Class = @class
				});
			}
			/// <summary>
			/// Removes the top entry and returns the entry below it, which stays on the stack as
			/// the new top. Example: [A, B, C] returns B and leaves [A, B], with return still
			/// available. Called again it returns A and leaves [A]; fewer than two entries then
			/// remain, so the return control is turned off.
			/// </summary>
			public static TidalModule.TidalContainer MoveUpBrowseStack(string cpId)
			{
				int stackCount = TidalModules[cpId].BrowseStack.Count();
				if (stackCount < 2)
                {
					Tools.log?.PrintCP(cpId, "ERROR: stack is too small?");
                }
				TidalModule.TidalContainer returnContainer = TidalModules[cpId].BrowseStack[stackCount - 2];
				TidalModules[cpId].BrowseStack.RemoveAt(stackCount - 1);
				
				// A single remaining entry has no parent to go back to, so the return control is
				// hidden.
				if (TidalModules[cpId].BrowseStack.Count < 2)
				{
					SetContainerReturnAvailable(cpId, false);
				}
				return returnContainer;
			}
			public static void UpdatePreviousContainerName(string cpId)
			{
				// Shows the name of the entry below the top. Example: [A, B] shows "A"; with zero
				// or one entry it shows "".
				int stackCount = TidalModules[cpId].BrowseStack.Count();
				string prevName = "";
				if (stackCount > 1)
				{
					prevName = TidalModules[cpId].BrowseStack[stackCount - 2].Name;
				}
				SetPreviousContainerName(cpId, prevName);
			}

			public static bool GetPageLoading(string cpId)
			{
				return TidalModules[cpId].BrowsePageLoading;
			}
			public static void SetPageLoading(string cpId, bool pageLoading)
			{
				TidalModules[cpId].BrowsePageLoading = pageLoading;
			}
			// List functions
			public static void ListInitialize(string cpId, string containerId, string containerName, bool? favouriteStatus)
			{
				// Like the Airable version it raises Polling and resets page controls. It also
				// hides active actions, and stores the container name and its nullable favourite
				// status on the new list.
				TidalModules[cpId].Polling = true;
				TidalBrowse.SetPageInfo(cpId, "");
				TidalBrowse.SetActiveActionsAvailable(cpId, false);
				TidalBrowse.SetPrevPageAvailable(cpId, false);
				TidalBrowse.SetNextPageAvailable(cpId, false);
				TidalModules[cpId].BrowseList = new TidalModule.TidalBrowseList
				{
					Name = containerName,
					Id = containerId,
					FavouriteStatus = favouriteStatus,
					CurrentPage = 0,
					Children = new Dictionary<int, TidalModule.TidalListChild>()
				}; 
			}
			public static int ListGetTotal(string cpId)
			{
				// Returns 0 when no list exists yet.
				if (TidalModules[cpId].BrowseList == null || TidalModules[cpId].BrowseList.Total == 0)
				{
					return 0;
				}
				return TidalModules[cpId].BrowseList.Total;
			}
			/// <summary>
			/// Same paging as AirableBrowse.ListSetTotal, with Tidal.MaxLines rows per page.
			/// Example: 20 items gives 1 with remainder 0, lowered to 0, so "Page 1 of 1" with Next
			/// left off.
			/// </summary>
			public static void ListSetTotal(string cpId, int totalItems)
			{
				TidalModules[cpId].BrowseList.Total = totalItems;
				int maxPage = totalItems / Tidal.MaxLines;
				if (totalItems > 0 && (totalItems % Tidal.MaxLines) == 0)
				{
					maxPage = maxPage - 1;
				}
				TidalModules[cpId].BrowseList.MaxPage = maxPage;
				TidalBrowse.SetMaxPage(cpId, maxPage + 1);
				string pageInfo = String.Format("Page {0} of {1}", TidalModules[cpId].BrowseList.CurrentPage + 1, TidalModules[cpId].BrowseList.MaxPage + 1);
				TidalBrowse.SetPageInfo(cpId, pageInfo);
				if (TidalBrowse.GetMaxPage(cpId) > 0)
				{
					TidalBrowse.SetNextPageAvailable(cpId, true);
				}
			}
			public static void ListClear(string cpId)
			{
				// Hides both the track and collection layouts and blanks all six display fields on
				// every one of the MaxLines rows. Children stay intact.
				TidalBrowse.SetPageSize(cpId, 0);
				TidalBrowse.SetListCollectionsVisible(cpId, false);
				TidalBrowse.SetListItemsVisible(cpId, false);
				for (int i = 0; i < Tidal.MaxLines; i++)
				{
					TidalBrowse.SetListItemLine1(cpId, "", i);
					TidalBrowse.SetListItemLine2(cpId, "", i);
					TidalBrowse.SetListItemLine3(cpId, "", i);
					TidalBrowse.SetListCollectionLine1(cpId, "", i);
					TidalBrowse.SetListCollectionLine2(cpId, "", i);
					TidalBrowse.SetListArtworkUri(cpId, "", i);
				}
			}
			public static void SetItemsVisible(string cpId, bool visible)
			{
				// Makes the same module call as SetListItemsVisible below.
				TidalModules[cpId].SetBrowseListItemsVisible(visible);
			}
			public static void SetCollectionsVisible(string cpId, bool visible)
			{
				TidalModules[cpId].SetBrowseListCollectionsVisible(visible);
			}
			public static string GetActiveContainerId(string cpId)
			{
				return TidalModules[cpId].BrowseList.Id;
			}
			public static bool IsContainerActive(string cpId)
			{
				return TidalModules[cpId].BrowseList != null;
			}
			/// <summary>
			/// Track row: Name, Artist and Album go to the three item lines, tagged source
			/// "browse.listitem". Children is shared with collection rows, so writing a track at an
			/// index replaces any collection row stored there.
			/// </summary>
			public static void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
			{
				if (TidalModules[cpId].BrowseList.Children.ContainsKey(itemIndex))
				{
					TidalModules[cpId].BrowseList.Children.Remove(itemIndex);
				}
				TidalModules[cpId].BrowseList.Children.Add(itemIndex, new TidalModule.TidalListChild
				{
					Id = id,
					Class = @class,
					Name = name,
					Artist = artist,
					Album = album,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Source = "browse.listitem",
					Index = itemIndex
				});
				TidalBrowse.SetListItemLine1(cpId, name, itemIndex);
				TidalBrowse.SetListItemLine2(cpId, artist, itemIndex);
				TidalBrowse.SetListItemLine3(cpId, album, itemIndex);
				TidalBrowse.SetListArtworkUri(cpId, artworkUri, itemIndex);
			}
			/// <summary>
			/// Collection row: the text goes into Line1 and Line2 rather than Name, tagged source
			/// "browse.listcollection". The removal step lets a collection take over an index that
			/// held a track.
			/// </summary>
			public static void SetListCollection(string cpId, string id, string @class, string line1, string line2, string artworkUri, bool favouriteStatus, int collectionIndex)
			{
				if (TidalModules[cpId].BrowseList.Children.ContainsKey(collectionIndex))
				{
					TidalModules[cpId].BrowseList.Children.Remove(collectionIndex);
				}
				TidalModules[cpId].BrowseList.Children.Add(collectionIndex, new TidalModule.TidalListChild
				{
					Id = id,
					Class = @class,
					Line1 = line1,
					Line2 = line2,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Source = "browse.listcollection",
					Index = collectionIndex
				});
				TidalBrowse.SetListCollectionLine1(cpId, line1, collectionIndex);
				TidalBrowse.SetListCollectionLine2(cpId, line2, collectionIndex);
				TidalBrowse.SetListArtworkUri(cpId, artworkUri, collectionIndex);
			}
			public static void UpdatePageInfo(string cpId, int currentPage)
			{
				// Zero-based page stored as is; the module gets page + 1, and the text reads "Page
				// {page+1} of {MaxPage+1}".
				TidalModules[cpId].BrowseList.CurrentPage = currentPage;
				TidalBrowse.SetCurrentPage(cpId, currentPage + 1);
				TidalBrowse.SetPageInfo(cpId, String.Format("Page {0} of {1}", TidalModules[cpId].BrowseList.CurrentPage + 1, TidalModules[cpId].BrowseList.MaxPage + 1));
			}
			// Return Data from ActiveListItem
			public static string GetListItemClass(string cpId, int itemIndex)
			{
				return TidalModules[cpId].BrowseList.Children[itemIndex].Class;
			}
			public static string GetListItemId(string cpId, int itemIndex)
			{
				return TidalModules[cpId].BrowseList.Children[itemIndex].Id;
			}
			public static string GetListItemLine1(string cpId, int itemIndex)
			{
				// Line1 and Line2 are filled by SetListCollection; SetListItem does not fill them,
				// so these two getters carry the collection text.
				return TidalModules[cpId].BrowseList.Children[itemIndex].Line1;
			}
			public static string GetListItemLine2(string cpId, int itemIndex)
			{
				return TidalModules[cpId].BrowseList.Children[itemIndex].Line2;
			}
			public static string GetListItemArtworkUri(string cpId, int itemIndex)
			{
				return TidalModules[cpId].BrowseList.Children[itemIndex].ArtworkUri;
			}
			// Favourite functions
			public static bool? GetActiveListFavouriteStatus(string cpId)
			{
				// The container-level status given to ListInitialize, which may be null.
				return TidalModules[cpId].BrowseList.FavouriteStatus;
			}
			public static void SetActiveListFavouriteStatus(string cpId, bool? favouriteStatus)
			{
				TidalModules[cpId].BrowseList.FavouriteStatus = favouriteStatus;
			}
			public static bool GetListItemFavouriteStatus(string cpId, int itemIndex)
			{
				return TidalModules[cpId].BrowseList.Children[itemIndex].FavouriteStatus;
			}
			public static void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
			{
				TidalModules[cpId].BrowseList.Children[itemIndex].FavouriteStatus = favouriteStatus;
			}
			// Reset browse functions
			public static void Reset(string cpId)
			{
				// Empties the navigation stack and clears the loading flag, page controls, tab
				// name and previous-container name, then blanks container and list rows.
				// BrowseList itself is kept.
				TidalModules[cpId].BrowseStack.Clear();
				TidalModules[cpId].BrowsePageLoading = false;
				TidalBrowse.SetContainerReturnAvailable(cpId, false);
				TidalBrowse.SetActiveActionsAvailable(cpId, false);
				TidalBrowse.SetPrevPageAvailable(cpId, false);
				TidalBrowse.SetNextPageAvailable(cpId, false);
				TidalBrowse.SetNumberOfContainers(cpId, 0);
				TidalBrowse.SetCurrentPage(cpId, 0);
				TidalBrowse.SetMaxPage(cpId, 0);
				TidalBrowse.SetActiveTabName(cpId, "");
				TidalBrowse.SetPreviousContainerName(cpId, "");
				TidalBrowse.SetPageInfo(cpId, "");

				ContainersClear(cpId);
				ListClear(cpId);
			}
			// Module Set - Browse
			public static void SetContainerReturnAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowseContainerReturnAvailable(val);
			}
			public static void SetActiveActionsAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowseActiveActionsAvailable(val);
			}
			public static void SetPrevPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowsePrevPageAvailable(val);
			}
			public static void SetNextPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowseNextPageAvailable(val);
			}
			public static void SetListItemsVisible(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowseListItemsVisible(val);
			}
			public static void SetListCollectionsVisible(string cpId, bool val)
			{
				TidalModules[cpId].SetBrowseListCollectionsVisible(val);
			}
			public static void SetNumberOfContainers(string cpId, int val)
			{
				TidalModules[cpId].SetBrowseNumberOfContainers(val);
			}
			public static int GetCurrentPage(string cpId)
			{
				// Zero-based from BrowseList, while SetCurrentPage pushes the one-based number to
				// the module.
				return TidalModules[cpId].BrowseList.CurrentPage;
			}
			public static void SetCurrentPage(string cpId, int val)
			{
				TidalModules[cpId].SetBrowseCurrentPage(val);
			}
			public static int GetMaxPage(string cpId)
			{
				return TidalModules[cpId].BrowseList.MaxPage;
			}
			public static void SetMaxPage(string cpId, int val)
			{
				TidalModules[cpId].SetBrowseMaxPage(val);
			}
			public static void SetPageSize(string cpId, int val)
			{
				TidalModules[cpId].SetBrowsePageSize(val);
			}
			public static string GetActiveTabName(string cpId)
			{
				// Reads the module's browseActiveTabName field; the setter goes through the module
				// method.
				return TidalModules[cpId].browseActiveTabName;
			}
			public static void SetActiveTabName(string cpId, string tabName)
			{
				TidalModules[cpId].SetBrowseActiveTabName(tabName);
			}
			public static void SetPreviousContainerName(string cpId, string tabName)
			{
				TidalModules[cpId].SetBrowsePreviousContainerName(tabName);
			}
			public static void SetPageInfo(string cpId, string val)
			{
				TidalModules[cpId].SetBrowsePageInfo(val);
			}
			public static void SetContainerSelected(string cpId, bool val, int index)
			{
				TidalModules[cpId].SetBrowseContainerSelected(val, index);
			}
			public static void SetContainerName(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseContainerName(val, index);
			}
			public static void SetListItemLine1(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListItemLine1(val, index);
			}
			public static void SetListItemLine2(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListItemLine2(val, index);
			}
			public static void SetListItemLine3(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListItemLine3(val, index);
			}
			public static void SetListCollectionLine1(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListCollectionLine1(val, index);
			}
			public static void SetListCollectionLine2(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListCollectionLine2(val, index);
			}
			public static void SetListArtworkUri(string cpId, string val, int index)
			{
				TidalModules[cpId].SetBrowseListArtworkUri(val, index);
			}
		}

		/// <summary>
		/// One opened Tidal collection: header lines for the collection itself plus a paged track
		/// list held in CollectionList.
		/// </summary>
		public static class TidalCollection
		{
			// PageLoading functions
			public static bool GetPageLoading(string cpId)
			{
				return TidalModules[cpId].CollectionPageLoading;
			}
			public static void SetPageLoading(string cpId, bool pageLoading)
			{
				TidalModules[cpId].CollectionPageLoading = pageLoading;
			}
			// Initalize Collection List init
			public static void Initialize(string cpId, string collectionId, string collectionLine1, string collectionLine2, string collectionArtworkUri, bool favouriteStatus)
			{
				// Order: raise Polling, then Reset to blank old rows and page controls. After that
				// the header lines and artwork are shown, and CollectionList is replaced last.
				// Reset touches neither the header lines nor CollectionList, so this order does
				// not undo the new header.
				TidalModules[cpId].Polling = true;
				Reset(cpId);
				SetLine1(cpId, collectionLine1);
				SetLine2(cpId, collectionLine2);
				SetArtworkUri(cpId, collectionArtworkUri);
				// The bool favouriteStatus parameter is stored in the list's nullable
				// FavouriteStatus.
				TidalModules[cpId].CollectionList = new TidalModule.TidalCollectionList
				{
					Name = collectionLine1,
					Line2 = collectionLine2,
					ArtworkUri = collectionArtworkUri,
					Id = collectionId,
					FavouriteStatus = favouriteStatus,
					CurrentPage = 0,
					Children = new Dictionary<int, TidalModule.TidalListChild>()
				};
			}
			/// <summary>
			/// Same paging as the browse list but through module calls directly. Example: 21 items
			/// gives 21/20 = 1 with remainder 1, so MaxPage 1, "Page 1 of 2", and Next enabled.
			/// </summary>
			public static void SetTotal(string cpId, int totalItems)
			{
				TidalModules[cpId].CollectionList.Total = totalItems;
				int maxPage = totalItems / Tidal.MaxLines;
				if (totalItems > 0 && (totalItems % Tidal.MaxLines) == 0)
				{
					maxPage = maxPage - 1;
				}
				TidalModules[cpId].CollectionList.MaxPage = maxPage;
				TidalModules[cpId].SetCollectionMaxPage(maxPage + 1);
				string pageInfo = String.Format("Page {0} of {1}", TidalModules[cpId].CollectionList.CurrentPage + 1, TidalModules[cpId].CollectionList.MaxPage + 1);
				TidalModules[cpId].SetCollectionPageInfo(pageInfo);
				if (TidalCollection.GetMaxPage(cpId) > 0)
				{
					TidalCollection.SetNextPageAvailable(cpId, true);
				}
			}
			public static string GetActiveId(string cpId)
			{
				// Throws NullReferenceException before Initialize; IsActive reports whether a
				// collection is open.
				return TidalModules[cpId].CollectionList.Id;
			}
			public static bool IsActive(string cpId)
			{
				return TidalModules[cpId].CollectionList != null;
			}
			/// <summary>
			/// Replace-by-index into CollectionList. Rows are tagged "collection.listitem" as their
			/// source.
			/// </summary>
			public static void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
			{
				// Removing first keeps Add from throwing ArgumentException when an index is
				// reused.
				if (TidalModules[cpId].CollectionList.Children.ContainsKey(itemIndex))
				{
					TidalModules[cpId].CollectionList.Children.Remove(itemIndex);
				}
				TidalModules[cpId].CollectionList.Children.Add(itemIndex, new TidalModule.TidalListChild
				{
					Id = id,
					Class = @class,
					Name = name,
					Artist = artist,
					Album = album,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Source = "collection.listitem",
					Index = itemIndex
				});
				TidalCollection.SetItemLine1(cpId, name, itemIndex);
				TidalCollection.SetItemLine2(cpId, artist, itemIndex);
				TidalCollection.SetItemLine3(cpId, album, itemIndex);
				TidalCollection.SetItemArtworkUri(cpId, artworkUri, itemIndex);
			}
			public static void UpdatePageInfo(string cpId, int page)
			{
				// Same zero-based to one-based handling as the browse UpdatePageInfo.
				TidalModules[cpId].CollectionList.CurrentPage = page;
				TidalCollection.SetCurrentPage(cpId, page + 1);
				TidalCollection.SetPageInfo(cpId, String.Format("Page {0} of {1}", TidalModules[cpId].CollectionList.CurrentPage + 1, TidalModules[cpId].CollectionList.MaxPage + 1));
			}
			public static string GetListItemId(string cpId, int itemIndex)
			{
				return TidalModules[cpId].CollectionList.Children[itemIndex].Id;
			}
			public static string GetListItemClass(string cpId, int itemIndex)
			{
				return TidalModules[cpId].CollectionList.Children[itemIndex].Class;
			}
			// Favourite functions
			public static bool? GetActiveListFavouriteStatus(string cpId)
			{
				return TidalModules[cpId].CollectionList.FavouriteStatus;
			}
			public static void SetActiveListFavouriteStatus(string cpId, bool? favouriteStatus)
			{
				TidalModules[cpId].CollectionList.FavouriteStatus = favouriteStatus;
			}
			public static bool GetListItemFavouriteStatus(string cpId, int itemIndex)
			{
				return TidalModules[cpId].CollectionList.Children[itemIndex].FavouriteStatus;
			}
			public static void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
			{
				TidalModules[cpId].CollectionList.Children[itemIndex].FavouriteStatus = favouriteStatus;
			}
			// List function
			public static void ListClear(string cpId)
			{
				// Zeroes the page size, then blanks the three lines and artwork on all MaxLines
				// rows.
				SetPageSize(cpId, 0);
				for (int i = 0; i < Tidal.MaxLines; i++)
				{
					SetItemLine1(cpId, "", i);
					SetItemLine2(cpId, "", i);
					SetItemLine3(cpId, "", i);
					SetItemArtworkUri(cpId, "", i);
				}
			}
			// Reset Collections functions
			public static void Reset(string cpId)
			{
				// Clears the loading flag, actions, page controls, size and text, then the rows.
				// CollectionList and the header lines are left as they were.
				CPHub.TidalModules[cpId].CollectionPageLoading = false;
				TidalCollection.SetActiveActionsAvailable(cpId, false);
				TidalCollection.SetPrevPageAvailable(cpId, false);
				TidalCollection.SetNextPageAvailable(cpId, false);
				TidalCollection.SetCurrentPage(cpId, 0);
				TidalCollection.SetMaxPage(cpId, 0);
				TidalCollection.SetPageSize(cpId, 0);
				TidalCollection.SetPageInfo(cpId, "");
				ListClear(cpId);
			}
			// Module Set - Collection
			public static void SetActiveActionsAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetCollectionActiveActionsAvailable(val);
			}
			public static void SetPrevPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetCollectionPrevPageAvailable(val);
			}
			public static void SetNextPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetCollectionNextPageAvailable(val);
			}
			public static int GetCurrentPage(string cpId)
			{
				return TidalModules[cpId].CollectionList.CurrentPage;
			}
			public static void SetCurrentPage(string cpId, int val)
			{
				TidalModules[cpId].SetCollectionCurrentPage(val);
			}
			public static int GetMaxPage(string cpId)
			{
				return TidalModules[cpId].CollectionList.MaxPage;
			}
			public static void SetMaxPage(string cpId, int val)
			{
				TidalModules[cpId].SetCollectionMaxPage(val);
			}
			public static void SetPageSize(string cpId, int val)
			{
				TidalModules[cpId].SetCollectionPageSize(val);
			}
			public static void SetPageInfo(string cpId, string val)
			{
				TidalModules[cpId].SetCollectionPageInfo(val);
			}
			public static void SetLine1(string cpId, string val)
			{
				TidalModules[cpId].SetCollectionLine1(val);
			}
			public static void SetLine2(string cpId, string val)
			{
				TidalModules[cpId].SetCollectionLine2(val);
			}
			public static void SetArtworkUri(string cpId, string val)
			{
				TidalModules[cpId].SetCollectionArtworkUri(val);
			}
			public static void SetItemLine1(string cpId, string val, int index)
			{
				TidalModules[cpId].SetCollectionItemLine1(val, index);
			}
			public static void SetItemLine2(string cpId, string val, int index)
			{
				TidalModules[cpId].SetCollectionItemLine2(val, index);
			}
			public static void SetItemLine3(string cpId, string val, int index)
			{
				TidalModules[cpId].SetCollectionItemLine3(val, index);
			}
			public static void SetItemArtworkUri(string cpId, string val, int index)
			{
				TidalModules[cpId].SetCollectionItemArtworkUri(val, index);
			}
		}

		/// <summary>
		/// Tidal search view. A result type is chosen from four, results are paged in SearchList,
		/// and track and collection rows share one Children dictionary.
		/// </summary>
		public static class TidalSearch
		{
			// Return Data from ActiveListItem
			public static bool GetListItemFavouriteStatus(string cpId, int itemIndex)
			{
				return TidalModules[cpId].SearchList.Children[itemIndex].FavouriteStatus;
			}
			public static void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
			{
				TidalModules[cpId].SearchList.Children[itemIndex].FavouriteStatus = favouriteStatus;
			}
			// PageLoading functions
			public static bool GetPageLoading(string cpId)
			{
				return TidalModules[cpId].SearchPageLoading;
			}
			public static void SetPageLoading(string cpId, bool pageLoading)
			{
				TidalModules[cpId].SearchPageLoading = pageLoading;
			}
			public static void UnhighlightTypes(string cpId)
			{
				// Turns off all four type selectors, so at most one is lit when
				// SetActiveSearchType follows.
				TidalSearch.SetArtistsSelected(cpId, false);
				TidalSearch.SetTracksSelected(cpId, false);
				TidalSearch.SetAlbumsSelected(cpId, false);
				TidalSearch.SetPlaylistsSelected(cpId, false);
			}
			// Active Search Functions
			public static string GetActiveSearch(string cpId)
			{
				return TidalModules[cpId].ActiveSearch;
			}
			public static void SetActiveSearch(string cpId, string searchArg)
			{
				TidalModules[cpId].ActiveSearch = searchArg;
			}
			public static string GetActiveSearchType(string cpId)
			{
				return TidalModules[cpId].ActiveSearchType;
			}
			public static void SetActiveSearchType(string cpId, string searchType)
			{
				// Exclusive selection: all four are cleared, then the one matching searchType is
				// lit.
				UnhighlightTypes(cpId);
				// Accepted values are "audio.artist", "audio.tracks", "audio.album" and
				// "audio.playlist". Anything else throws after the clear, leaving no type lit and
				// ActiveSearchType at its previous value.
				switch (searchType)
				{
					case "audio.artist":
						TidalSearch.SetArtistsSelected(cpId, true);
						break;
					case "audio.tracks":
						TidalSearch.SetTracksSelected(cpId, true);
						break;
					case "audio.album":
						TidalSearch.SetAlbumsSelected(cpId, true);
						break;
					case "audio.playlist":
						TidalSearch.SetPlaylistsSelected(cpId, true);
						break;
					default:
						throw new Exception("Unknown TIDAL search type");
				}
				// Stored only after the switch succeeds.
				TidalModules[cpId].ActiveSearchType = searchType;
			}
			// List functions
			public static void ListInitialize(string cpId)
			{
				// Raises Polling, resets page controls and replaces SearchList on page 0.
				// ActiveSearch and ActiveSearchType are left unchanged.
				TidalModules[cpId].Polling = true;
				TidalSearch.SetPageInfo(cpId, "");
				TidalSearch.SetPrevPageAvailable(cpId, false);
				TidalSearch.SetNextPageAvailable(cpId, false);
				TidalModules[cpId].SearchList = new TidalModule.TidalSearchList()
				{
					CurrentPage = 0,
					Children = new Dictionary<int, TidalModule.TidalListChild>()
				};
			}
			public static void ListSetTotal(string cpId, int totalItems)
			{
				// Same paging as the browse list with Tidal.MaxLines rows per page.
				TidalModules[cpId].SearchList.Total = totalItems;
				int maxPage = totalItems / Tidal.MaxLines;
				if (totalItems > 0 && (totalItems % Tidal.MaxLines) == 0)
				{
					maxPage = maxPage - 1;
				}
				TidalModules[cpId].SearchList.MaxPage = maxPage;
				TidalSearch.SetMaxPage(cpId, maxPage + 1);
				string pageInfo = String.Format("Page {0} of {1}", TidalModules[cpId].SearchList.CurrentPage + 1, TidalModules[cpId].SearchList.MaxPage + 1);
				TidalSearch.SetPageInfo(cpId, pageInfo);
				if (TidalSearch.GetMaxPage(cpId) > 0)
				{
					TidalSearch.SetNextPageAvailable(cpId, true);
				}
			}
			public static void ListClear(string cpId)
			{
				// Unlike the browse ListClear, it also hides the type selectors before blanking
				// all rows.
				TidalSearch.SetPageSize(cpId, 0);
				TidalSearch.SetTypesAvailable(cpId, false);
				TidalSearch.SetListCollectionsVisible(cpId, false);
				TidalSearch.SetListItemsVisible(cpId, false);
				for (int i = 0; i < Tidal.MaxLines; i++)
				{
					TidalSearch.SetListItemLine1(cpId, "", i);
					TidalSearch.SetListItemLine2(cpId, "", i);
					TidalSearch.SetListItemLine3(cpId, "", i);
					TidalSearch.SetListCollectionLine1(cpId, "", i);
					TidalSearch.SetListCollectionLine2(cpId, "", i);
					TidalSearch.SetListArtworkUri(cpId, "", i);
				}
			}
			public static void SetItemsVisible(string cpId, bool visible)
			{
				TidalModules[cpId].SetSearchListItemsVisible(visible);
			}
			public static void SetCollectionsVisible(string cpId, bool visible)
			{
				TidalModules[cpId].SetSearchListCollectionsVisible(visible);
			}
			public static bool IsActive(string cpId)
			{
				return TidalModules[cpId].SearchList != null;
			}
			/// <summary>
			/// Track row tagged "search.listitem"; it replaces whatever row held that index.
			/// </summary>
			public static void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
			{
				if (TidalModules[cpId].SearchList.Children.ContainsKey(itemIndex))
				{
					TidalModules[cpId].SearchList.Children.Remove(itemIndex);
				}
				TidalModules[cpId].SearchList.Children.Add(itemIndex, new TidalModule.TidalListChild
				{
					Id = id,
					Class = @class,
					Name = name,
					Artist = artist,
					Album = album,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Source = "search.listitem",
					Index = itemIndex
				});
				TidalSearch.SetListItemLine1(cpId, name, itemIndex);
				TidalSearch.SetListItemLine2(cpId, artist, itemIndex);
				TidalSearch.SetListItemLine3(cpId, album, itemIndex);
				TidalSearch.SetListArtworkUri(cpId, artworkUri, itemIndex);
			}
			/// <summary>
			/// Collection row tagged "search.listcollection", filling Line1 and Line2 rather than
			/// Name.
			/// </summary>
			public static void SetListCollection(string cpId, string id, string @class, string line1, string line2, string artworkUri, bool favouriteStatus, int collectionIndex)
			{
				if (TidalModules[cpId].SearchList.Children.ContainsKey(collectionIndex))
				{
					TidalModules[cpId].SearchList.Children.Remove(collectionIndex);
				}
				TidalModules[cpId].SearchList.Children.Add(collectionIndex, new TidalModule.TidalListChild
				{
					Id = id,
					Class = @class,
					Line1 = line1,
					Line2 = line2,
					ArtworkUri = artworkUri,
					FavouriteStatus = favouriteStatus,
					Source = "search.listcollection",
					Index = collectionIndex
				});
				TidalSearch.SetListCollectionLine1(cpId, line1, collectionIndex);
				TidalSearch.SetListCollectionLine2(cpId, line2, collectionIndex);
				TidalSearch.SetListArtworkUri(cpId, artworkUri, collectionIndex);
			}
			public static void UpdatePageInfo(string cpId, int currentPage)
			{
				// Zero-based page stored as is, with one-based numbers sent to the module and
				// shown in the text.
				TidalModules[cpId].SearchList.CurrentPage = currentPage;
				TidalSearch.SetCurrentPage(cpId, currentPage + 1);
				TidalSearch.SetPageInfo(cpId, String.Format("Page {0} of {1}", TidalModules[cpId].SearchList.CurrentPage + 1, TidalModules[cpId].SearchList.MaxPage + 1));
			}
			public static string GetListItemId(string cpId, int itemIndex)
			{
				return TidalModules[cpId].SearchList.Children[itemIndex].Id;
			}
			public static string GetListItemLine1(string cpId, int itemIndex)
			{
				// Line1 and Line2 are filled only by SetListCollection.
				return TidalModules[cpId].SearchList.Children[itemIndex].Line1;
			}
			public static string GetListItemLine2(string cpId, int itemIndex)
			{
				return TidalModules[cpId].SearchList.Children[itemIndex].Line2;
			}
			public static string GetListItemArtworkUri(string cpId, int itemIndex)
			{
				return TidalModules[cpId].SearchList.Children[itemIndex].ArtworkUri;
			}
			// Reset Collections functions
			public static void Reset(string cpId)
			{
				// ActiveSearchType is written directly because SetActiveSearchType would throw for
				// an empty string.
				TidalModules[cpId].ActiveSearchType = "";
				// Then the loading flag and page controls are cleared, type selectors hidden and
				// unlit, and rows blanked. SearchList and ActiveSearch are kept.
				TidalModules[cpId].SearchPageLoading = false;
				TidalSearch.SetPrevPageAvailable(cpId, false);
				TidalSearch.SetNextPageAvailable(cpId, false);
				TidalSearch.SetCurrentPage(cpId, 0);
				TidalSearch.SetMaxPage(cpId, 0);
				TidalSearch.SetPageInfo(cpId, "");
				TidalSearch.SetTypesAvailable(cpId, false);
				TidalSearch.UnhighlightTypes(cpId);
				ListClear(cpId);
			}
			// Module Set - Collection
			public static void SetTypesAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchTypesAvailable(val);
			}
			public static void SetArtistsSelected(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchArtistsSelected(val);
			}
			public static void SetTracksSelected(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchTracksSelected(val);
			}
			public static void SetAlbumsSelected(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchAlbumsSelected(val);
			}
			public static void SetPlaylistsSelected(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchPlaylistsSelected(val);
			}

			public static void SetPrevPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchPrevPageAvailable(val);
			}
			public static void SetNextPageAvailable(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchNextPageAvailable(val);
			}
			public static void SetListItemsVisible(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchListItemsVisible(val);
			}
			public static void SetListCollectionsVisible(string cpId, bool val)
			{
				TidalModules[cpId].SetSearchListCollectionsVisible(val);
			}
			public static int GetCurrentPage(string cpId)
			{
				return TidalModules[cpId].SearchList.CurrentPage;
			}
			public static void SetCurrentPage(string cpId, int val)
			{
				TidalModules[cpId].SetSearchCurrentPage(val);
			}
			public static int GetMaxPage(string cpId)
			{
				return TidalModules[cpId].SearchList.MaxPage;
			}
			public static void SetMaxPage(string cpId, int val)
			{
				TidalModules[cpId].SetSearchMaxPage(val);
			}
			public static void SetPageSize(string cpId, int val)
			{
				TidalModules[cpId].SetSearchPageSize(val);
			}
			public static void SetPageInfo(string cpId, string val)
			{
				TidalModules[cpId].SetSearchPageInfo(val);
			}
			public static void SetListItemLine1(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListItemLine1(val, index);
			}
			public static void SetListItemLine2(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListItemLine2(val, index);
			}
			public static void SetListItemLine3(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListItemLine3(val, index);
			}
			public static void SetListCollectionLine1(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListCollectionLine1(val, index);
			}
			public static void SetListCollectionLine2(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListCollectionLine2(val, index);
			}
			public static void SetListArtworkUri(string cpId, string val, int index)
			{
				TidalModules[cpId].SetSearchListArtworkUri(val, index);
			}
		}

		/// <summary>
		/// Stores the ids of five fixed Tidal tabs. Each Set marks its tab available on the module
		/// and stores the id.
		/// </summary>
		public static class TidalTabs
		{
			public static void SetWhatsNewId(string cpId, string tabId)
			{
				TidalModules[cpId].SetWhatsNewAvailable(true);
				TidalModules[cpId].WhatsNewId = tabId;
			}
			public static string GetWhatsNewId(string cpId)
			{
				// Logs an error when the tab was never set or was reset, but still returns the
				// stored id, which is "" after Reset.
				if (!TidalModules[cpId].whatsNewAvailable)
				{
					Tools.log?.PrintCP(cpId, "Tidal", "Error: 'What's New' tab is not available");
				}
				return TidalModules[cpId].WhatsNewId;
			}

			public static void SetTidalRisingId(string cpId, string tabId)
			{
				TidalModules[cpId].SetTidalRisingAvailable(true);
				TidalModules[cpId].TidalRisingId = tabId;
			}
			public static string GetTidalRisingId(string cpId)
			{
				// Same rule as GetWhatsNewId: log when unavailable, then return the stored id
				// regardless.
				if (!TidalModules[cpId].tidalRisingAvailable)
				{
					Tools.log?.PrintCP(cpId, "Tidal", "Error: 'TIDAL Rising' tab is not available");
				}
				return TidalModules[cpId].TidalRisingId;
			}

			public static void SetGenresId(string cpId, string tabId)
			{
				TidalModules[cpId].SetGenresAvailable(true);
				TidalModules[cpId].GenresId = tabId;
			}
			public static string GetGenresId(string cpId)
			{
				// Same rule for the Genres tab id.
				if (!TidalModules[cpId].genresAvailable)
				{
					Tools.log?.PrintCP(cpId, "Tidal", "Error: 'Genres' tab is not available");
				}
				return TidalModules[cpId].GenresId;
			}

			public static void SetMoodsId(string cpId, string tabId)
			{
				TidalModules[cpId].SetMoodsAvailable(true);
				TidalModules[cpId].MoodsId = tabId;
			}
			public static string GetMoodsId(string cpId)
			{
				// Same rule for the Moods tab id.
				if (!TidalModules[cpId].moodsAvailable)
				{
					Tools.log?.PrintCP(cpId, "Tidal", "Error: 'Moods' tab is not available");
				}
				return TidalModules[cpId].MoodsId;
			}

			public static void SetMyTidalId(string cpId, string tabId)
			{
				TidalModules[cpId].SetMyTidalAvailable(true);
				TidalModules[cpId].MyTidalId = tabId;
			}
			public static string GetMyTidalId(string cpId)
			{
				// Same rule for the My TIDAL tab id.
				if (!TidalModules[cpId].myTidalAvailable)
				{
					Tools.log?.PrintCP(cpId, "Tidal", "Error: 'My TIDAL' tab is not available");
				}
				return TidalModules[cpId].MyTidalId;
			}

			public static void Reset(string cpId)
			{
				// Empties all five ids, then marks each tab unavailable, so a later Get logs its
				// error and returns "".
				TidalModules[cpId].WhatsNewId = "";
				TidalModules[cpId].TidalRisingId = "";
				TidalModules[cpId].GenresId = "";
				TidalModules[cpId].MoodsId = "";
				TidalModules[cpId].MyTidalId = "";
				TidalModules[cpId].SetWhatsNewAvailable(false);
				TidalModules[cpId].SetTidalRisingAvailable(false);
				TidalModules[cpId].SetGenresAvailable(false);
				TidalModules[cpId].SetMoodsAvailable(false);
				TidalModules[cpId].SetMyTidalAvailable(false);
			}
		}
		#endregion
	}
}
