/*
 * Reports the recipe lifecycle of a process chamber to the host as named events. The constructor
 * subscribes ten event names, five in the PM1 set and five in the PM2 set. Each callback reads the
 * wafer in slot 0 of the given module and returns without sending anything if that slot is empty.
 * Otherwise it picks the event name for the module and sends a key-value payload with the recipe,
 * station, 1-based slot and lot. PortID is added only for wafers whose origin station is 1 or 2.
 * Step events also carry a 1-based step number, and step end adds the FDC data list.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Device;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

namespace VirgoRT.Modules.PMs
{
    public class RecipeFACallback : IRecipeFACallback
    {
        #region Event Name
        /// <summary>
        /// PM1 event names. Each string is both the key subscribed in the constructor and the name
        /// passed to EV.Notify.
        /// </summary>
        private const string PM1RecipeStart = "PM1RecipeStart";
        private const string PM1RecipeComplete = "PM1RecipeComplete";
        private const string PM1RecipeStepStart = "PM1RecipeStepStart";
        private const string PM1RecipeStepEnd = "PM1RecipeStepEnd";
        private const string PM1RecipeFailed = "PM1RecipeFailed";

        /// <summary>
        /// PM2 counterparts of the five names above, sent for chamber PMB.
        /// </summary>
        private const string PM2RecipeStart = "PM2RecipeStart";
        private const string PM2RecipeComplete = "PM2RecipeComplete";
        private const string PM2RecipeStepStart = "PM2RecipeStepStart";
        private const string PM2RecipeStepEnd = "PM2RecipeStepEnd";
        private const string PM2RecipeFailed = "PM2RecipeFailed";
        #endregion

        /// <summary>
        /// Module-to-event-name tables: chambers PMA and PMB send the host's PM1 and PM2 events. Any
        /// other module throws KeyNotFoundException at the lookup. That happens only after a wafer has been found in
        /// its slot.
        /// </summary>
        private Dictionary<ModuleName, string> PMRecipeStart = new Dictionary<ModuleName, string>
            {
                { ModuleName.PMA, PM1RecipeStart },
                { ModuleName.PMB, PM2RecipeStart },
            };

        /// <summary>
        /// Same module mapping as PMRecipeStart, repeated in turn for the complete, step start,
        /// step end and failed events.
        /// </summary>
        private Dictionary<ModuleName, string> PMRecipeComplete = new Dictionary<ModuleName, string>
            {
                { ModuleName.PMA, PM1RecipeComplete },
                { ModuleName.PMB, PM2RecipeComplete },
            };

        private Dictionary<ModuleName, string> PMRecipeStepStart = new Dictionary<ModuleName, string>
            {
                { ModuleName.PMA, PM1RecipeStepStart },
                { ModuleName.PMB, PM2RecipeStepStart },
            };

        private Dictionary<ModuleName, string> PMRecipeStepEnd = new Dictionary<ModuleName, string>
            {
                { ModuleName.PMA, PM1RecipeStepEnd },
                { ModuleName.PMB, PM2RecipeStepEnd },
            };

        private Dictionary<ModuleName, string> PMRecipeFailed = new Dictionary<ModuleName, string>
            {
                { ModuleName.PMA, PM1RecipeFailed },
                { ModuleName.PMB, PM2RecipeFailed },
            };

        /// <summary>
        /// Origin stations that carry a port number: station 1 sends PortID "1" and station 2 sends
        /// "2". ContainsKey on this table also decides whether a payload includes PortID at all.
        /// </summary>
        private Dictionary<int, string> PortId = new Dictionary<int, string>
            {
                { 1, "1" },
                { 2, "2" },
            };

        /// <summary>
        /// All ten names are subscribed at construction, whichever chamber the instance later
        /// reports on. Each EventItem uses the event name as both its name and its description
        /// under type "Event".
        /// </summary>
        public RecipeFACallback()
        {
            EV.Subscribe(new EventItem("Event", PM1RecipeStart, PM1RecipeStart));
            EV.Subscribe(new EventItem("Event", PM1RecipeComplete, PM1RecipeComplete));
            EV.Subscribe(new EventItem("Event", PM1RecipeStepStart, PM1RecipeStepStart));
            EV.Subscribe(new EventItem("Event", PM1RecipeStepEnd, PM1RecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PM1RecipeFailed, PM1RecipeFailed));

            EV.Subscribe(new EventItem("Event", PM2RecipeStart, PM2RecipeStart));
            EV.Subscribe(new EventItem("Event", PM2RecipeComplete, PM2RecipeComplete));
            EV.Subscribe(new EventItem("Event", PM2RecipeStepStart, PM2RecipeStepStart));
            EV.Subscribe(new EventItem("Event", PM2RecipeStepEnd, PM2RecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PM2RecipeFailed, PM2RecipeFailed));
        }

        /// <summary>
        /// Sends the complete event for the wafer in slot 0 of module. The module string is passed
        /// through Converter for the wafer lookup and the event table, and copied unchanged into
        /// StationName.
        /// </summary>
        public void RecipeComplete(string module, string recipeName)
        {
            // Only slot 0 is read, so a chamber is handled as holding a single wafer.
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(module.Converter(), 0);
            // An empty slot ends the call silently, so a recipe run without a wafer raises no
            // event.
            if (wafer.IsEmpty)
            {
                return;
            }

            var pm = module.Converter();
            // Whether PortID is added depends on the wafer's origin station, not on the chamber.
            // Example: a wafer with OriginStation 2 and OriginSlot 4 gets PortID "2" and SlotID
            // "5". One from station 3 takes the else branch, and its payload has no PortID key.
            if (PortId.ContainsKey(wafer.OriginStation))
            {
                string eventName = PMRecipeComplete[pm];
                // OriginSlot is zero-based, so adding 1 gives the slot number sent to the host.
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "PortID", PortId[wafer.OriginStation] },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
            else
            {
                // Same event name and the same fields as above, minus PortID.
                string eventName = PMRecipeComplete[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
        }

        /// <summary>
        /// Same wafer lookup, empty-slot exit and payload as RecipeComplete, sent under the
        /// module's failed event name.
        /// </summary>
        public void RecipeFailed(string module, string recipeName)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(module.Converter(), 0);
            if (wafer.IsEmpty)
            {
                return;
            }
            var pm = module.Converter();
            if (PortId.ContainsKey(wafer.OriginStation))
            {

                string eventName = PMRecipeFailed[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "PortID", PortId[wafer.OriginStation] },
                                { "SlotID", (wafer.OriginSlot + 1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
            else
            {
                string eventName = PMRecipeFailed[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "SlotID", (wafer.OriginSlot + 1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
        }

        /// <summary>
        /// Same wafer lookup, empty-slot exit and payload as RecipeComplete, sent under the
        /// module's start event name.
        /// </summary>
        public void RecipeStart(string module, string recipeName)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(module.Converter(), 0);
            if (wafer.IsEmpty)
            {
                return;
            }
            var pm = module.Converter();
            if (PortId.ContainsKey(wafer.OriginStation))
            {

                string eventName = PMRecipeStart[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "PortID", PortId[wafer.OriginStation] },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
            else
            {
                string eventName = PMRecipeStart[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
        }

        /// <summary>
        /// Step end event. stepNumber arrives zero-based and is sent plus one, so step 0 is
        /// reported as "1".
        /// </summary>
        public void RecipeStepEnd(string module, string recipeName, int stepNumber, List<FdcDataItem> fdc)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(module.Converter(), 0);
            if (wafer.IsEmpty)
            {
                return;
            }
            var pm = module.Converter();
            if (PortId.ContainsKey(wafer.OriginStation))
            {

                string eventName = PMRecipeStepEnd[pm];
                // Values are typed as object so the FDC list goes into the payload as the list
                // itself. Every other value is still turned into a string first.
                SerializableDictionary<string, object> arrangement = new SerializableDictionary<string, object>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "RecipeStepNumber", (stepNumber+1).ToString() },
                                { "PortID", PortId[wafer.OriginStation] },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "RecipeStepEndDataSummary", fdc },
                                { "LotID", wafer.LotId }
                            };
                // Nothing here checks fdc, so a null or empty list is placed under
                // RecipeStepEndDataSummary unchanged.
                EV.Notify(eventName, arrangement);
            }
            else
            {
                string eventName = PMRecipeStepEnd[pm];
                SerializableDictionary<string, object> arrangement = new SerializableDictionary<string, object>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "RecipeStepNumber", (stepNumber+1).ToString() },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "RecipeStepEndDataSummary", fdc },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
        }

        /// <summary>
        /// Step start event with the same 1-based step number as RecipeStepEnd. It carries no FDC
        /// data, so its payload maps strings to strings.
        /// </summary>
        public void RecipeStepStart(string module, string recipeName, int stepNumber)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(module.Converter(), 0);
            if (wafer.IsEmpty)
            {
                return;
            }
            var pm = module.Converter();
            if (PortId.ContainsKey(wafer.OriginStation))
            {

                string eventName = PMRecipeStepStart[pm];
                // Branch chosen by the same PortId membership test as the other callbacks.
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "RecipeStepNumber", (stepNumber+1).ToString() },
                                { "PortID", PortId[wafer.OriginStation] },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
            else
            {
                string eventName = PMRecipeStepStart[pm];
                SerializableDictionary<string, string> arrangement = new SerializableDictionary<string, string>
                            {
                                { "RecipeID", recipeName },
                                { "StationName", module },
                                { "RecipeStepNumber", (stepNumber+1).ToString() },
                                { "SlotID", (wafer.OriginSlot+1).ToString() },
                                { "LotID", wafer.LotId }
                            };
                EV.Notify(eventName, arrangement);
            }
        }
    }
}
