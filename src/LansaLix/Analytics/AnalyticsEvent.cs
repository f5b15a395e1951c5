/*
 * Defines the analytics event vocabulary: the TrackedEvent kinds, the producer kinds, two property
 * snapshots, and the class tree whose instances the providers serialize to JSON. EventBase stores
 * the event kind as its name string and receives build, producer and timestamp data when
 * Analytics.Track calls SetCommonProperties. RunEventBase adds a copy of the run snapshot taken at
 * construction. Each concrete class fixes its TrackedEvent in its constructor and adds public
 * payload fields that callers fill in before tracking.
 */
using System;
using UnityEngine;

namespace LansaLix.Analytics
{
    /// <summary>
    /// Serves only as a container for the nested types; it has no members of its own.
    /// </summary>
    public class AnalyticsEvent
    {
        /// <summary>
        /// Members are serialized by name through EventBase, so renaming one changes the JSON
        /// string, and a stored name that no longer matches parses back as Invalid.
        /// </summary>
        public enum TrackedEvent {
            /// <summary>
            /// Default value of the enum, and what GetTrackedEventType returns for a name it can't
            /// parse.
            /// </summary>
            Invalid = 0, // bad type

            Boot = 1, // title screen appears when the app finishes loading

            RunStart = 2, // player starts a new run

            CardPick = 3, // player picks a card from a loot or a battle rundown
            ChampionUpgrade = 4, // player upgrades a champion on the caravan screen
            CardPurge = 5, // player removes a card from their deck at a campsite or merchant
            MerchantPurchase = 6, // player makes a purchase at a merchant
            CardDuplication = 7, // player duplicates a card at a campsite
            CardUpgrade = 8, // player upgrades a card at a campsite
            BlessingPick = 9, // player picks a blessing from a loot or a battle rundown

            BattleEnd = 10, // player ends a battle
            BattleStart = 11, // player begins a battle

            RunEnd = 12, // player ends a run because it was completed or because the player died

            CovenantUnlock = 13, // player unlocks a new covenant option
            ClassUnlock = 14, // player unlocks a new class
            ClassLevelUp = 15, // player levels up a class
            HealthPick = 16, // player chooses to self harm at a campsite

            StoryChoice = 17, // player chooses a story choice 
            StoryEventStart = 18, // player starts a new story event
            MapChoice = 19, // player selects a node to visit
            EndlessMutatorPick = 20, // player accepts mutators for the next endless battle

            CardsMerged = 21, // player merges cards at a campsite
            EquipmentGraftedToUnit = 22, // player grafts an artifact upon a champion at a campsite
            CardsBoxed = 23, // player boxes cards at a campsite
            DialogueSeen = 24, // track unique dialogue prompts seen by the player

            PyreHeartUnlock = 25, // a new pyre heart becomes available to the player
            SoulPick = 26, //player picks a soul from a rundown, it displays archetype breaks unlike card pick
            SoulUnlock = 27,
        }

        /// <summary>
        /// Its lowercase name, "client" or "server", is written as commonProducerType, and
        /// Analytics uses it to choose which pending-event list applies.
        /// </summary>
        public enum ProducerType {
            Client = 0,
            Server = 1
        }

        /// <summary>
        /// Held once by Analytics and copied into every event as it is tracked.
        /// </summary>
        public struct CommonProperties
        {
            public ProducerType producerType;
            /// <summary>
            /// Lowercased when copied into an event, so it must be set before any event is tracked.
            /// </summary>
            public string buildNumber;
            public string producerId;
        }

        /// <summary>
        /// Passed by value, so each RunEventBase keeps the values it had at construction even if
        /// the caller's struct changes later.
        /// </summary>
        public struct CommonRunProperties
        {
            public string runId;
            public string runType;
            public string mainClassId;
            public int mainClassLevel;
            public int mainChampionId;
            public string subClassId;
            public int subClassLevel;
            public int subChampionId;
            public int battleIndex;
            public int ascensionLevel;
            public bool isEndless;
            public string pyreHeartId;
            public int numRestartsUsedThisRun;
            public int numUndosUsedThisRun;
            public int soulSaviorTierLevel;
        }

        /// <summary>
        /// Its private [SerializeField] fields are ones Unity's JsonUtility writes along with the
        /// public fields of subclasses, giving every record the same header.
        /// </summary>
        public abstract class EventBase : IAnalyticsEvent
        {
            [SerializeField] private string commonTrackingEvent;
            /// <summary>
            /// Unix seconds in UTC; it stays zero until SetCommonProperties runs.
            /// </summary>
            [SerializeField] private long commonTimestamp;
            [SerializeField] private string commonBuildNumber;
            [SerializeField] private string commonProducerType;
            [SerializeField] private string commonProducerId;

            public EventBase(TrackedEvent trackedEvent)
            {
                // ToString yields the member name, so TrackedEvent.CardPick is stored as
                // "CardPick".
                commonTrackingEvent = trackedEvent.ToString();
            }
            
            public TrackedEvent GetTrackedEventType()
            {
                // Parses the stored name back, so "CardPick" gives CardPick; a name that matches
                // no member gives Invalid, which Analytics.Track asserts against.
                if (Enum.TryParse(commonTrackingEvent, out TrackedEvent trackedEvent))
                {
                    return trackedEvent;
                }
                
                return TrackedEvent.Invalid;
            }

            public void SetCommonProperties(CommonProperties properties)
            {
                // The timestamp is taken here, so it records when the event was tracked rather
                // than when it was built.
                commonTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                commonBuildNumber = properties.buildNumber.ToLower();
                // ProducerType.Server, for example, is stored as "server".
                commonProducerType = properties.producerType.ToString().ToLower();
                commonProducerId = properties.producerId;
            }
        }

        /// <summary>
        /// Shared base for run events; its serialized fields copy CommonRunProperties one for one,
        /// so every run event repeats the full run snapshot.
        /// </summary>
        public abstract class RunEventBase : EventBase
        {
            [SerializeField] private string runId;
            [SerializeField] private string runType;
            [SerializeField] private string mainClassId;
            [SerializeField] private int mainClassLevel;
            [SerializeField] private int mainChampionId;
            [SerializeField] private string subClassId;
            [SerializeField] private int subClassLevel;
            [SerializeField] private int subChampionId;
            [SerializeField] private int battleIndex;
            [SerializeField] private int ascensionLevel;
            [SerializeField] private bool isEndless;
            [SerializeField] private string pyreHeartId;
            [SerializeField] private int numRestartsUsedThisRun;
            [SerializeField] private int numUndosUsedThisRun;
            [SerializeField] private int soulSaviorTierLevel;

            /// <summary>
            /// Protected, so run events are created only through the concrete subclasses, each
            /// passing its own TrackedEvent.
            /// </summary>
            protected RunEventBase(TrackedEvent trackedEvent, CommonRunProperties commonRunProperties) : base(trackedEvent)
            {
                runId = commonRunProperties.runId;
                runType = commonRunProperties.runType;
                mainClassId = commonRunProperties.mainClassId;
                mainClassLevel = commonRunProperties.mainClassLevel;
                mainChampionId = commonRunProperties.mainChampionId;
                subClassId = commonRunProperties.subClassId;
                subClassLevel = commonRunProperties.subClassLevel;
                subChampionId = commonRunProperties.subChampionId;
                battleIndex = commonRunProperties.battleIndex;
                ascensionLevel = commonRunProperties.ascensionLevel;
                isEndless = commonRunProperties.isEndless;
                pyreHeartId = commonRunProperties.pyreHeartId;
                numRestartsUsedThisRun = commonRunProperties.numRestartsUsedThisRun;
                numUndosUsedThisRun = commonRunProperties.numUndosUsedThisRun;
                soulSaviorTierLevel = commonRunProperties.soulSaviorTierLevel;
            }
        }

        /// <summary>
        /// Carries only the common header and needs no run snapshot; in boot-only mode it is the
        /// one event type that still gets tracked.
        /// </summary>
        public class BootEvent : EventBase
        {
            public BootEvent() : base(TrackedEvent.Boot)
            {
            }
        }

        /// <summary>
        /// Its payload is three string arrays. Like every payload field here, they are public so
        /// JsonUtility includes them, and the code that builds the event fills them before calling
        /// Track.
        /// </summary>
        public class RunStartEvent : RunEventBase
        {
            public string[] stringArray1;
            public string[] stringArray2;
            public string[] stringArray3;

            public RunStartEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.RunStart, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Payload of three strings plus stringSelected1, the same shape as BlessingPickEvent and
        /// SoulPickEvent.
        /// </summary>
        public class CardPickEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string string3;
            public string stringSelected1;

            public CardPickEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardPick, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Like the pick events, but with two plain strings before stringSelected1.
        /// </summary>
        public class ChampionUpgradeEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string stringSelected1;

            public ChampionUpgradeEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.ChampionUpgrade, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Carries only stringSelected1 on top of the run header, as CardDuplicationEvent does.
        /// </summary>
        public class CardPurgeEvent : RunEventBase
        {
            public string stringSelected1;

            public CardPurgeEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardPurge, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Payload of three strings and two ints.
        /// </summary>
        public class MerchantPurchaseEvent : RunEventBase
        {
            public string string1;
            public int int1;
            public int int2;
            public string string2;
            public string string3;

            public MerchantPurchaseEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.MerchantPurchase, commonRunProperties)
            {
            }
        }

        public class CardDuplicationEvent : RunEventBase
        {
            public string stringSelected1;

            public CardDuplicationEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardDuplication, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// One plain string plus stringSelected1.
        /// </summary>
        public class CardUpgradeEvent : RunEventBase
        {
            public string string1;
            public string stringSelected1;

            public CardUpgradeEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardUpgrade, commonRunProperties)
            {
            }
        }

        public class BlessingPickEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string string3;
            public string stringSelected1;

            public BlessingPickEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.BlessingPick, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Payload of two ints, four strings and a bool; BattleStartEvent uses a subset of this
        /// shape, without string4 and int2.
        /// </summary>
        public class BattleEndEvent : RunEventBase
        {
            public int int1;
            public string string1;
            public string string2;
            public string string3;
            public string string4;
            public bool bool1;
            public int int2;

            public BattleEndEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.BattleEnd, commonRunProperties)
            {
            }
        }

        public class BattleStartEvent : RunEventBase
        {
            public int int1;
            public string string1;
            public string string2;
            public string string3;
            public bool bool1;

            public BattleStartEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.BattleStart, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// The largest payload: three ints, two strings, a bool and four string arrays on top of
        /// the run header.
        /// </summary>
        public class RunEndEvent : RunEventBase
        {
            public int int1;
            public int int2;
            public string string1;
            public string string2;
            public int int3;
            public bool bool1;
            public string[] stringArray1;
            public string[] stringArray2;
            public string[] stringArray3;
            public string[] stringArray4;

            public RunEndEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.RunEnd, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Two ints of payload.
        /// </summary>
        public class CovenantUnlockEvent : RunEventBase
        {
            public int int1;
            public int int2;

            public CovenantUnlockEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CovenantUnlock, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// ClassUnlockEvent, PyreHeartUnlockEvent and SoulUnlockEvent share one shape, a string1
        /// and an int2, and differ only in the TrackedEvent they pass.
        /// </summary>
        public class ClassUnlockEvent : RunEventBase
        {
            public string string1;
            public int int2;

            public ClassUnlockEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.ClassUnlock, commonRunProperties)
            {
            }
        }

        public class PyreHeartUnlockEvent : RunEventBase
        {
            public string string1;
            public int int2;

            public PyreHeartUnlockEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.PyreHeartUnlock, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Payload of string1 and int1.
        /// </summary>
        public class ClassLevelUpEvent : RunEventBase
        {
            public string string1;
            public int int1;

            public ClassLevelUpEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.ClassLevelUp, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// A single string of payload.
        /// </summary>
        public class HealthPickEvent : RunEventBase
        {
            public string string1;

            public HealthPickEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.HealthPick, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Two strings of payload.
        /// </summary>
        public class StoryChoiceEvent : RunEventBase
        {
            public string string1;
            public string string2;

            public StoryChoiceEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.StoryChoice, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// A single string of payload.
        /// </summary>
        public class StoryEventStartEvent : RunEventBase
        {
            public string string1;

            public StoryEventStartEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.StoryEventStart, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// One string and two string arrays.
        /// </summary>
        public class MapChoiceEvent : RunEventBase
        {
            public string string1;
            public string[] stringArray1;
            public string[] stringArray2;

            public MapChoiceEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.MapChoice, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Four string arrays, the most array fields after RunEndEvent.
        /// </summary>
        public class EndlessMutatorPickEvent : RunEventBase
        {
            public string[] stringArray1;
            public string[] stringArray2;
            public string[] stringArray3;
            public string[] stringArray4;

            public EndlessMutatorPickEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.EndlessMutatorPick, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Two strings of payload.
        /// </summary>
        public class CardsMergedEvent : RunEventBase
        {
            public string string1;
            public string string2;

            public CardsMergedEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardsMerged, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Three strings of payload.
        /// </summary>
        public class EquipmentGraftedToUnitEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string string3;

            public EquipmentGraftedToUnitEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.EquipmentGraftedToUnit, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Four strings of payload.
        /// </summary>
        public class CardsBoxedEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string string3;
            public string string4;

            public CardsBoxedEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.CardsBoxed, commonRunProperties)
            {
            }
        }

        /// <summary>
        /// Like BootEvent, it derives from EventBase, so it is built without run properties; its
        /// payload is a string, a bool and an int.
        /// </summary>
        public class DialogueSeenEvent : EventBase
        {
            public string string1;
            public bool bool1;
            public int int1;

            public DialogueSeenEvent() : base(TrackedEvent.DialogueSeen)
            {
            }
        }

        /// <summary>
        /// Same shape as CardPickEvent, but tagged SoulPick.
        /// </summary>
        public class SoulPickEvent : RunEventBase
        {
            public string string1;
            public string string2;
            public string string3;
            public string stringSelected1;

            public SoulPickEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.SoulPick, commonRunProperties)
            {
            }
        }
        /// <summary>
        /// Shares the ClassUnlockEvent shape, tagged SoulUnlock.
        /// </summary>
        public class SoulUnlockEvent : RunEventBase
        {
            public string string1;
            public int int2;

            public SoulUnlockEvent(CommonRunProperties commonRunProperties) : base(TrackedEvent.SoulUnlock, commonRunProperties)
            {
            }
        }
    } // class AnalyticsEvent
}
