/*
 * Builds the keepers' spoken lines and the prices of ships, horses, goods, rooms, meals and
 * rumours from two sources: the shoppe text bytes passed to the constructor and the data overlay
 * reached through `data.Ovl`. `Of` turns a shopkeeper and a place into a `ShopInfo`, and almost
 * every other member takes that `ShopInfo` to pick its slot in per-shop tables. Raw text flows
 * through `ShoppeDat` or `Bytes` into `Expand`, which fills in names, price, quantity and a
 * time-of-day greeting. The vessel methods `Sell`, `After`, `Paid` and `SkiffsAboard` work only on
 * the dock's bought flags. The caller carries those flags between sales.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Bretaheim.Data;

/// <summary>
/// Service keepers' dialogue and prices: shipwrights, stables, armouries,
/// reagent shops, guilds, inns and taverns, all read from the shop texts
/// and the data overlay.
/// </summary>
public class Shops
{
    /// <summary>
    /// Per-shop price tables with one 2-byte entry per slot, read at base + slot * 2 and read as
    /// signed before the intelligence adjustment.
    /// </summary>
    private const int FrigatePrices = 19814;
    private const int SkiffPrices = 19822;
    private const int HorsePrices = 15408;

    /// <summary>
    /// Overlay and shoppe offsets of the ship and stable dialogue. Some are expanded with `Dat`,
    /// some with `Text`, and some are read raw through `CStr`, depending on which method uses them.
    /// </summary>
    private const int CheatMe = 6542;
    private const int Yells = 40898;
    private const int SoldDock = 6571;
    private const int AnythingElseShip = 6618;
    private const int ShipSir = 40916;
    private const int ShipQuestion = 40920;
    private const int ShipMenu = 6379;
    private const int FrigatePitch = 6206;
    private const int TakeIt = 6736;
    private const int DockLimited = 6642;
    private const int SkiffPitch = 6284;
    private const int OneSkiff = 6495;
    private const int PlacedAboard = 6459;

    private const int StablesClosedText = 31304;

    private const int HorsePitch = 5699;
    private const int DealQ = 31338;
    private const int CantAfford = 31358;
    private const int FeedIt = 31390;
    private const int HorseOut = 36978;

    /// <summary>
    /// Values `After` stores as the dock's bought flags. Bit 0x80 marks a frigate at the dock, bit
    /// 0x40 marks a skiff, and the low six bits hold the skiff count that `SkiffsAboard` reads.
    /// </summary>
    public const int BoughtSkiff = 0x40;
    public const int BoughtFrigate = 0x82;
    public const int DockFullPrice = 10000;

    public const int NewHull = 0x63;

    /// <summary>
    /// The guild and tavern wares: Torch, Gem and Food.
    /// </summary>
    public const int Torch = 512;
    public const int Gem = 513;
    public const int Food = 514;

    /// <summary>
    /// Reagent item numbers are ReagentBase + 0..7, which keeps them apart from both the armoury
    /// item numbers and Torch, Gem and Food.
    /// </summary>
    public const int ReagentBase = 256;

    /// <summary>
    /// Pointer table indexed by a text byte of 128 or more; `Expand` swaps such bytes for the word
    /// it points to.
    /// </summary>
    private const int ShopWordPtrs = 9194;

    /// <summary>
    /// Greeting, nothing-bought and thanks tables each hold four 2-byte shoppe offsets per trade,
    /// read at base + trade * 8 + choice * 2.
    /// </summary>
    private const int GreetingOffsets = 15146;
    private const int NothingBoughtOffsets = 15210;
    private const int ThanksOffsets = 15274;
    private const int GuildPrices = 15338;
    private const int HealPrices = 15750;
    private const int CurePrices = 15758;
    private const int ArmsHail = 15686;

    private const int RationPrices = 19540;

    // "Good morning" / "Good afternoon" / "Good evening": hour < 12, 12-17, 18 and later.
    private const int Morning = 30758;
    private const int Afternoon = 30766;
    private const int Evening = 30776;

    private const int SaysKeeper = 30812;
    private const int ArmsWelcome = 32792;
    private const int ArmsSays = 32822;
    private const int ComeSeeMe = 37270;
    private const int WhenOpen = 37316;
    private const int SellOffers = 15550;
    private const int SellNames = 15566;
    private const int LongNames = 6134;
    private const int SellWhat = 15662;
    private const int SellElse = 15678;
    private const int NoAmmo = 32050;
    private const int Done = 32118;
    private const int CannotBuy = 32140;
    private const int NothingToSell = 32544;
    /// <summary>
    /// Besides its use as an intelligence value, `FindRumour` uses this value as the longest answer
    /// it examines.
    /// </summary>
    public const int DefaultIntelligence = 15;
    /// <summary>
    /// `ShoppeDat` stops reading a message after this many bytes even when no zero byte has been
    /// found.
    /// </summary>
    private const int ShoppeBlock = 1500;

    /// <summary>
    /// Inn tables indexed by slot: byte tables for rates, room counts and bed coordinates, and a
    /// 2-byte table of room-text offsets.
    /// </summary>
    private const int InnRates = 19838;
    private const int InnRooms = 19908;
    private const int InnRoomTexts = 20078;
    private const int InnBedX = 20090;
    private const int InnBedY = 20096;
    private const int InnTakeIt = 19914;
    private const int InnHighwaymen = 19939;
    private const int InnScreams = 19975;
    private const int InnPleasant = 19987;
    private const int InnMilady = 20012;
    private const int InnSir = 20019;
    private const int InnSays = 20023;
    private const int InnZzz = 20036;
    private const int InnMorning = 20049;
    private const int TavernStyles = 19788;
    private const int MealKeys = 19486;
    private const int DrinkKeys = 19492;
    private const int RationKeys = 19498;
    private const int RumourKeys = 19504;
    private const int MealPrices = 19510;
    private const int WinePrices = 19528;
    private const int MenuTexts = 19798;
    private const int MoreTexts = 19806;
    private const int RumourWords = 19572;
    private const int RumourPrices = 19728;
    private const int RumourPeople = 19624;
    private const int RumourPlaceIndex = 19676;
    private const int RumourPlaces = 19702;
    private const int RumourReplies = 19780;
    private const int ThatWillBe = 39630;
    private const int GoldForThe = 39644;
    private const int CantPay = 39670;
    private const int Enjoy = 39702;
    private const int BegPardon = 39714;
    private const int EnoughToDrink = 39746;
    private const int WineList = 39798;
    private const int WineChoice = 39930;
    private const int FineChoice = 39944;
    private const int AnythingElseTavern = 40858;
    private const int Lore = 40704;
    private const int CannotHelp = 40762;
    private const int Hazy = 4942;
    private const int FairNuff = 40796;
    private const int Sorry = 40824;
    private const int PayingCustomers = 5226;
    private const int MeagreStock = 5139;
    /// <summary>
    /// Counts and values for the tavern: 26 rumour entries, six wines, and the ration quantity
    /// taken from `DrunkMoves`.
    /// </summary>
    public const int Rumours = 26;
    public const int Wines = 6;
    public const int RoundsBeforeEnough = 3;
    public const int DrunkMoves = 25;
    public const int RoundPrice = 1;

    // PRICE(n) = (short)(n + (((100 - 3*inte) * n) / 100)), the division unsigned.
    public static int AdjustForIntelligence(int price, int intelligence)
        => (short)(price + (short)((uint)((100 - 3 * intelligence) * price) / 100u));

    /// <summary>
    /// All three prices go through `AdjustForIntelligence`. For example, a table price of 100 at
    /// intelligence 15 gives (100 - 45) * 100 = 5500, then 5500 / 100 = 55, so the price is 155.
    /// </summary>
    public int FrigatePrice(ShopInfo s, int intelligence)
        => AdjustForIntelligence((short)Ovl.U16(FrigatePrices + s.Slot * 2), intelligence);

    public int SkiffPrice(ShopInfo s, int intelligence)
        => AdjustForIntelligence((short)Ovl.U16(SkiffPrices + s.Slot * 2), intelligence);

    public int HorsePrice(ShopInfo s, int intelligence)
        => AdjustForIntelligence((short)Ovl.U16(HorsePrices + s.Slot * 2), intelligence);

    /// <summary>
    /// The map cell of the dock that goes with this shop.
    /// </summary>
    public (int X, int Y) Dock(ShopInfo s) => (Ovl.U8(Dg.DockX + s.Slot), Ovl.U8(Dg.DockY + s.Slot));

    /// <summary>
    /// What a purchase comes to, given the bought flags of the dock.
    /// </summary>
    public static VesselSale Sell(int bought, bool frigate)
    {
        // A frigate is refused once either of the top two flag bits is set, whether the dock holds
        // a frigate or a skiff.
        if (frigate)
        {
            return (bought & 0xc0) != 0 ? VesselSale.DockFull : VesselSale.Frigate;
        }
        // With no flags set the skiff goes to the dock. With 0x80 set it is carried aboard the
        // frigate. With only 0x40 set the dock already holds a skiff, so the sale is refused.
        return (bought & 0xc0) == 0
            ? VesselSale.Skiff
            : (bought & 0x80) != 0 ? VesselSale.SkiffAboard : VesselSale.SkiffRefused;
    }

    /// <summary>
    /// The bought flags after a sale: a skiff taken aboard adds one to the count.
    /// </summary>
    public static int After(int bought, VesselSale sale) => sale switch
    {
        VesselSale.Frigate => BoughtFrigate,
        VesselSale.Skiff => BoughtSkiff,
        VesselSale.SkiffAboard => (bought + 1) & 0xff,
        _ => bought,
    };

    /// <summary>The transaction only proceeds if Paid() says so.</summary>
    public static bool Paid(VesselSale sale)
        => sale == VesselSale.Frigate || sale == VesselSale.Skiff || sale == VesselSale.SkiffAboard;

    /// <summary>How many skiffs are tied up alongside.</summary>
    public static int SkiffsAboard(int bought) => bought < 0x80 ? 0 : bought & 0x3f;

    /// <summary>A shoppe message with its fields filled in from the place talking and what it is worth.</summary>
    private string Dat(int offset, ShopInfo s, int hour, int price = 0)
        => ShoppeDat(offset, s, hour, price).Replace("\n", " ").Trim();

    /// <summary>The same for a string from the data overlay.</summary>
    private string Text(int dg, ShopInfo s, int hour) => Expand(Bytes(dg), s, hour).Replace("\n", " ").Trim();

    /// <summary>
    /// `Dat` joins the message onto one line, so line breaks in the source text become spaces.
    /// </summary>
    public string ShipwrightMenu(ShopInfo s, int hour) => Dat(ShipMenu, s, hour);

    /// <summary>The frigate pitch and the take-it close, with price filled in.</summary>
    public string FrigateOffer(ShopInfo s, int hour, int price)
        => "\"" + Dat(FrigatePitch, s, hour, price) + " " + Dat(TakeIt, s, hour);

    /// <summary>The skiff half of that.</summary>
    public string SkiffOffer(ShopInfo s, int hour, int price)
        => "\"" + Dat(SkiffPitch, s, hour, price) + " " + Dat(TakeIt, s, hour);

    /// <summary>
    /// Joins a shoppe message with an overlay line, so the two halves come from different sources.
    /// </summary>
    public string CheatMeOut(ShopInfo s, int hour) => Dat(CheatMe, s, hour) + " " + Text(Yells, s, hour);

    /// <summary>
    /// Adds the closing quote that the sale line opened.
    /// </summary>
    public string SoldAtDocks(ShopInfo s, int hour) => Dat(SoldDock, s, hour) + "\"";

    /// <summary>
    /// `ShipSir` and `ShipQuestion` are appended raw with no spaces, so any spacing has to be in
    /// the overlay strings themselves.
    /// </summary>
    public string AnythingElse(ShopInfo s, int hour) => "\"" + Dat(AnythingElseShip, s, hour) + Ovl.CStr(ShipSir) + Ovl.CStr(ShipQuestion).Trim();

    /// <summary>The close each vessel-sale arm finishes with.</summary>
    public string SaleWords(ShopInfo s, VesselSale sale, int hour) => sale switch
    {
        VesselSale.SkiffAboard => Dat(PlacedAboard, s, hour),
        VesselSale.SkiffRefused => Dat(OneSkiff, s, hour),
        VesselSale.DockFull => Dat(DockLimited, s, hour),
        _ => SoldAtDocks(s, hour),
    };

    /// <summary>
    /// Fixed text with no fields, so it is read directly rather than expanded.
    /// </summary>
    public string StablesClosed => Ovl.CStr(StablesClosedText).Trim();

    /// <summary>
    /// The horse pitch with its price, then the deal question.
    /// </summary>
    public string HorseOffer(ShopInfo s, int hour, int price) => "\"" + Dat(HorsePitch, s, hour, price) + " " + Text(DealQ, s, hour);

    /// <summary>
    /// Both halves come from the overlay and are expanded, so keeper and place fields are filled
    /// in.
    /// </summary>
    public string CannotFeedIt(ShopInfo s, int hour) => Text(CantAfford, s, hour) + " " + Text(FeedIt, s, hour);

    /// <summary>
    /// Takes no shop fields; only line breaks are flattened.
    /// </summary>
    public string HorseOutOfHere => Ovl.CStr(HorseOut).Replace("\n", " ").Trim();
    /// <summary>
    /// `data` supplies the overlay for every lookup. `shoppe` holds the raw shoppe message bytes
    /// addressed by offset.
    /// </summary>
    private readonly U5Data data;
    private readonly byte[] shoppe;

    /// <summary>
    /// Keeps the byte array as given; every later shoppe lookup reads from it.
    /// </summary>
    public Shops(U5Data data, byte[] shoppeDat)
    {
        this.data = data;
        shoppe = shoppeDat;
    }

    /// <summary>
    /// Looked up on each use, so the overlay that `data` currently holds is the one read.
    /// </summary>
    private DataOvl Ovl => data.Ovl;

    /// <summary>
    /// The shop this keeper runs in this place, or null for anyone else.
    /// </summary>
    public ShopInfo Of(Location loc, SettlementNpc npc)
    {
        // Callers rely on null to mean "not a shop", so they must check for it before calling
        // other members.
        if (!npc.IsShopkeeper) return null;
        var trade = npc.Trade;
        // The slot is the place's position in the trade's town list. If the town is missing, the
        // index drops below zero and the slot becomes 0.
        int slot = System.Math.Max(0, Ovl.ShopTowns(trade).IndexOf(loc.Number));
        // The name tables give each trade 32 bytes, which is sixteen 2-byte pointers. For example,
        // trade 2 at slot 3 reads offset 64 + 6 = 70.
        int table = (int)trade * 32 + slot * 2;
        return new ShopInfo
        {
            Trade = trade,
            Slot = slot,
            Location = loc,
            Name = Ovl.CStr(Ovl.U16(Dg.ShopNamePtrs + table)).Trim(),
            Keeper = Ovl.CStr(Ovl.U16(Dg.ShopkeeperNamePtrs + table)).Trim(),
        };
    }

    /// <summary>
    /// The keeper counts as open only when the schedule entry for this hour is 1.
    /// </summary>
    public static bool IsOpen(SettlementNpc npc, int hour) => npc.Schedule.PlaceAt(hour) == 1;

    /// <summary>
    /// The shut line and its open-hours rider.
    /// </summary>
    public string Closed(ShopInfo s) => (Ovl.CStr(ComeSeeMe) + s.Name + " " + Ovl.CStr(WhenOpen)).Replace("\n", " ").Trim();

    /// <summary>
    /// The greeting for this kind of shop, filled in.
    /// </summary>
    public string Greeting(ShopInfo s, int hour, System.Random rnd)
    {
        // Armouries greet with two overlay strings and one of two hail words instead of the shoppe
        // greeting table.
        if (s.Trade == ShopTrade.Armoury)
        {
            return Expand(Bytes(ArmsWelcome), s, hour)
                + Expand(Bytes(ArmsSays), s, hour)
                + Ovl.PtrStr(ArmsHail, rnd.Next(2)) + "\"";
        }
        // Picks one of the trade's four greeting offsets at random. The opening quote is added
        // here, not by the shoppe text.
        return "\"" + ShoppeDat(Ovl.U16(GreetingOffsets + (int)s.Trade * 8 + rnd.Next(4) * 2), s, hour);
    }

    /// <summary>
    /// Nothing sold gets the NothingBoughtOffsets line; some goods
    /// gets the ThanksOffsets line.
    /// </summary>
    public string Farewell(ShopInfo s, bool bought, int hour, System.Random rnd)
    {
        // Both tables share the per-trade layout: four offsets per trade, eight bytes apart.
        int off = bought ? ThanksOffsets : NothingBoughtOffsets;
        // Trailing whitespace is trimmed so the keeper-says line starts cleanly on its own line.
        return "\"" + ShoppeDat(Ovl.U16(off + (int)s.Trade * 8 + rnd.Next(4) * 2), s, hour).TrimEnd()
            + "\n" + Expand(Bytes(SaysKeeper), s, hour);
    }

    /// <summary>
    /// Returns all four thanks lines for the trade, in table order, flattened and with their quotes
    /// removed.
    /// </summary>
    public List<string> Thanks(ShopInfo s, int hour)
    {
        var r = new List<string>();
        // Same offset formula as `Farewell`, but stepping through each choice in turn instead of
        // picking one at random.
        for (int i = 0; i < 4; i++)
            r.Add(ShoppeDat(Ovl.U16(ThanksOffsets + (int)s.Trade * 8 + i * 2), s, hour).Replace("\n", " ").Trim().Trim('"'));
        return r;
    }

    /// <summary>
    /// The wares on this keeper's shelf, in the order he lists them.
    /// </summary>
    public List<Ware> Stock(ShopInfo s)
    {
        // Trades not handled below return an empty list.
        var list = new List<Ware>();
        switch (s.Trade)
        {
            case ShopTrade.Armoury:
                // Items whose price is zero are left off the shelf.
                foreach (int item in Ovl.ArmouryStock(s.Location.Number))
                {
                    int price = Ovl.ItemPrice(item);
                    // Arrows and quarrels, found by name in any letter case, are sold in bundles
                    // of 20; everything else is sold singly.
                    if (price != 0)
                        list.Add(new Ware { Item = item, Name = Ovl.ItemName(item), Price = price,
                            Quantity = (Ovl.ItemName(item).IndexOf("Arrow", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || Ovl.ItemName(item).IndexOf("Quarrel", System.StringComparison.OrdinalIgnoreCase) >= 0) ? 20 : 1 });
                }
                break;
            case ShopTrade.Reagents:
                // Each shop slot has eight reagent bytes for price and eight for stock, read at
                // slot * 8 + reagent.
                for (int r = 0; r < 8; r++)
                {
                    int cost = Ovl.U8(Dg.ReagentPrices + s.Slot * 8 + r);
                    int qty = Ovl.U8(Dg.ReagentStock + s.Slot * 8 + r);
                    // A zero price hides the reagent. A stock of zero is still shown as a quantity
                    // of 1.
                    if (cost != 0)
                        list.Add(new Ware { Item = ReagentBase + r, Name = Ovl.ReagentName(r), Price = cost, Quantity = System.Math.Max(1, qty) });
                }
                break;
            case ShopTrade.Guild:
                // Guild prices are 2-byte entries at slot * 8 + 2 for gems and + 4 for torches.
                // Gems come in fours and torches in fives.
                list.Add(new Ware { Item = Gem, Name = "Gems", Price = Ovl.U16(GuildPrices + s.Slot * 8 + 2), Quantity = 4 });
                list.Add(new Ware { Item = Torch, Name = "Torches", Price = Ovl.U16(GuildPrices + s.Slot * 8 + 4), Quantity = 5 });
                break;
            case ShopTrade.Tavern:
                {
                    // Rations appear only when the price is positive and the tavern's style gives
                    // rations a menu letter.
                    int price = Ovl.U16(RationPrices + s.Slot * 2);
                    if (price > 0 && Offers(s, TavernOffer.Rations))
                        list.Add(new Ware { Item = Food, Name = "Rations", Price = price, Quantity = DrunkMoves });
                }
                break;
            default:
                break;
        }
        return list;
    }

    /// <summary>
    /// Item numbers 27 and 29 are treated as ammunition by `WillNotBuy`.
    /// </summary>
    public static bool IsAmmo(int item) => item == 27 || item == 29;

    /// <summary>
    /// Returns 0 when the item has no price or lies outside 0..47. Callers can treat 0 as "won't
    /// buy".
    /// </summary>
    public int SellOffer(int item, int intelligence)
    {
        int price = item >= 0 && item < 48 ? Ovl.ItemPrice(item) : 0;
        if (price == 0) return 0;
        // The product is cut to 16 bits before it is multiplied by 3 and divided. For example,
        // intelligence 15 and price 100 give 1500 * 3 = 4500, 4500 / 100 = 45, plus 1 is 46.
        return (int)((uint)((ushort)(intelligence * price) * 3) / 100u) + 1;
    }

    /// <summary>
    /// Four prompt strings for each of selling and selling more, chosen at random through the
    /// pointer tables.
    /// </summary>
    public string SellPrompt(System.Random rnd) => "\"" + Ovl.PtrStr(SellWhat, rnd.Next(4)) + "\"";
    public string SellMore(System.Random rnd) => "\"" + Ovl.PtrStr(SellElse, rnd.Next(4)) + "\"";

    /// <summary>
    /// The armoury's offer for an item, built from one of eight patterns,
    /// with the item's own name and the price filled in.
    /// </summary>
    public string Offer(ShopInfo s, int item, int price, int hour, System.Random rnd)
        => $"\"{ShoppeDat(Ovl.U16(SellOffers + rnd.Next(8) * 2), s, hour, price, SellName(item)).Trim()} Deal?\"";

    /// <summary>
    /// Removes the word "Yes" from the expanded done text.
    /// </summary>
    public string Sold(ShopInfo s, int hour) => Expand(Bytes(Done), s, hour).Replace("Yes", "").Trim();
    /// <summary>
    /// Ammunition gets its own refusal; any other item gets the general refusal with an opening
    /// quote.
    /// </summary>
    public string WillNotBuy(ShopInfo s, int item, int hour)
        => (IsAmmo(item) ? Expand(Bytes(NoAmmo), s, hour) : "\"" + Expand(Bytes(CannotBuy), s, hour)).Trim();
    /// <summary>
    /// The opening quote is added here; the expanded text supplies the rest.
    /// </summary>
    public string NoWares(ShopInfo s, int hour) => "\"" + Expand(Bytes(NothingToSell), s, hour).Trim();

    /// <summary>The sell name of an item, falling back to its long name.</summary>
    public string SellName(int item)
    {
        // A zero entry in the sell-name table means no sell name, so the long-name table is used
        // instead.
        int off = Ovl.U16(SellNames + item * 2);
        return Ovl.CStr(off != 0 ? off : Ovl.U16(LongNames + item * 2)).Trim();
    }

    /// <summary>
    /// The room rate adjusted for intelligence, with integer division.
    /// </summary>
    public int InnPrice(ShopInfo s, int intelligence)
    {
        // The room rate is a single byte per slot.
        int price = Ovl.U8(InnRates + s.Slot);
        // This uses the same formula as `AdjustForIntelligence` but with ordinary signed int
        // division. For example, rate 20 at intelligence 10 gives 20 + 20 * 70 / 100 = 34.
        return price + price * (100 - 3 * intelligence) / 100;
    }

    /// <summary>
    /// Room count and bed position are single bytes per slot, read from separate tables.
    /// </summary>
    public int InnRoomCount(ShopInfo s) => Ovl.U8(InnRooms + s.Slot);
    public (int X, int Y) InnBed(ShopInfo s) => (Ovl.U8(InnBedX + s.Slot), Ovl.U8(InnBedY + s.Slot));

    /// <summary>
    /// The room text offset comes from a per-slot table; its '%' field takes the price.
    /// </summary>
    public string InnRoom(ShopInfo s, int hour, int price)
        => "\"" + ShoppeDat(Ovl.U16(InnRoomTexts + s.Slot * 2), s, hour, price).Trim()
        + " " + Expand(Bytes(InnTakeIt), s, hour).Trim();

    /// <summary>
    /// Joins two expanded overlay strings with one space between them.
    /// </summary>
    public string InnThrownOut(ShopInfo s, int hour)
        => Expand(Bytes(InnHighwaymen), s, hour).Trim() + " " + Expand(Bytes(InnScreams), s, hour).Trim();

    /// <summary>
    /// The address word is inserted between the two expanded halves and follows the player's sex.
    /// </summary>
    public string InnGoodNight(ShopInfo s, int hour, bool female)
        => Expand(Bytes(InnPleasant), s, hour) + Ovl.CStr(female ? InnMilady : InnSir)
        + Expand(Bytes(InnSays), s, hour).TrimEnd();

    /// <summary>
    /// Plain overlay strings with no fields to fill in.
    /// </summary>
    public string Zzz => Ovl.CStr(InnZzz).Trim();
    public string MorningCry => Ovl.CStr(InnMorning).Trim();

    /// <summary>The healer's heal and cure prices for this place.</summary>
    public (int Heal, int Cure) HealerPrices(ShopInfo s)
        => (Ovl.U8(HealPrices + s.Slot), Ovl.U8(CurePrices + s.Slot));
    /// <summary>
    /// Reads one zero-terminated message from the shoppe bytes. An offset outside the array gives
    /// "", and the message length is capped at `ShoppeBlock`.
    /// </summary>
    private string ShoppeDat(int offset, ShopInfo s, int hour, int price = 0, string item = "")
    {
        if (offset < 0 || offset >= shoppe.Length) return "";
        // Stops at the first zero byte, at the end of the array, or after 1500 bytes, whichever
        // comes first.
        int end = offset; while (end < shoppe.Length && end - offset < ShoppeBlock && shoppe[end] != 0) end++;
        // Only the message bytes are copied, so `Expand` never sees the terminator.
        var bytes = new byte[end - offset];
        System.Buffer.BlockCopy(shoppe, offset, bytes, 0, bytes.Length);
        return Expand(bytes, s, hour, price, 0, item);
    }

    /// <summary>
    /// Collects overlay bytes up to the first zero. Unlike `ShoppeDat`, it has no length cap and no
    /// bounds check.
    /// </summary>
    private byte[] Bytes(int dg)
    {
        var list = new List<byte>();
        for (int i = dg; Ovl.U8(i) != 0; i++) list.Add(Ovl.U8(i));
        return list.ToArray();
    }

    /// <summary>
    /// Turns text bytes into a string. Bytes of 128 or more become words from the shop word table.
    /// Marker characters become shop fields: '#' is the shop name, '$' the keeper, '*' the place
    /// name, '&amp;' the item, '%' the price, '^' the quantity, and '@' the greeting for the hour.
    /// </summary>
    public string Expand(byte[] text, ShopInfo s, int hour, int price = 0, int qty = 0, string item = "")
    {
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            byte c = text[i];
            // A word byte always gets a leading space. It gets a trailing space only when a plain
            // character follows, so two word bytes in a row are separated just once.
            if (c >= 128)
            {
                sb.Append(' ').Append(Ovl.PtrStr(ShopWordPtrs, c));
                if (i + 1 < text.Length && text[i + 1] != 0 && text[i + 1] < 128) sb.Append(' ');
                continue;
            }
            switch ((char)c)
            {
                case '#': sb.Append(s.Name); break;
                case '$': sb.Append(s.Keeper); break;
                case '*': sb.Append(s.Location.Name); break;
                case '&': sb.Append(item); break;
                case '%': sb.Append(price); break;
                case '^': sb.Append(qty); break;
                // Hours below 12 give morning, 12 to 17 give afternoon, and 18 or later give
                // evening.
                case '@': sb.Append(Ovl.CStr(hour < 12 ? Morning : hour < 18 ? Afternoon : Evening)); break;
                default: sb.Append((char)c); break;
            }
        }
        return sb.ToString();
    }

    // ---------------- Tavern ----------------

    /// <summary>Which offer set this tavern uses.</summary>
    public int TavernStyle(ShopInfo s) => Ovl.U8(TavernStyles + s.Slot);

    /// <summary>The letter the menu lists for an offer, or ' ' for "doesn't carry it".</summary>
    public char OfferKey(ShopInfo s, TavernOffer offer)
        => (char)Ovl.U8((offer == TavernOffer.Rations ? RationKeys : offer == TavernOffer.Drink ? DrinkKeys
        : offer == TavernOffer.Meal ? MealKeys : RumourKeys) + TavernStyle(s));

    /// <summary>
    /// A zero byte counts the same as a space, so either one means the tavern does not carry the
    /// offer.
    /// </summary>
    public bool Offers(ShopInfo s, TavernOffer offer) => OfferKey(s, offer) != ' ' && OfferKey(s, offer) != 0;

    /// <summary>
    /// The menu and more-texts tables hold one 2-byte shoppe offset per tavern style.
    /// </summary>
    public string TavernMenu(ShopInfo s, int hour) => "\"" + Dat(Ovl.U16(MenuTexts + TavernStyle(s) * 2), s, hour) + "\"";
    public string TavernMore(ShopInfo s, int hour) => "\"" + Dat(Ovl.U16(MoreTexts + TavernStyle(s) * 2), s, hour) + "\"";

    /// <summary>
    /// The menu word that begins with the offer's letter, or the letter itself.
    /// </summary>
    public string OfferName(ShopInfo s, TavernOffer offer, int hour)
    {
        // The offer's menu letter is matched against whole words in the tavern's menu text.
        char key = OfferKey(s, offer);
        foreach (var text in new[] { TavernMenu(s, hour), TavernMore(s, hour) })
        {
            // Finds a word that begins with the key letter followed by lowercase letters. For
            // example, with key 'W', a menu containing "Wine" yields "Wine". The menu text is
            // searched first, then the more text.
            var m = Regex.Match(text, @"\b" + Regex.Escape(key.ToString()) + @"[a-z]+");
            if (m.Success) return m.Value;
        }
        // If neither text has a matching word, the bare letter is returned.
        return key.ToString();
    }

    /// <summary>
    /// The meal price is read as signed 16 bits and is not adjusted for intelligence.
    /// </summary>
    public int MealPrice(ShopInfo s) => (short)Ovl.U16(MealPrices + s.Slot * 2);

    /// <summary>
    /// Only a drink key of 'W' means the tavern has the wine list.
    /// </summary>
    public bool HasWineList(ShopInfo s) => OfferKey(s, TavernOffer.Drink) == 'W';

    /// <summary>The six sorts and their unit prices.</summary>
    public List<(string Name, int Price)> WineListEntries()
    {
        // One entry per line of `WineLines`, with names taken from the display lines and prices
        // from the wine price table.
        var list = new List<(string Name, int Price)>();
        for (int i = 0; i < Wines; i++)
        {
            string line = Ovl.CStr(WineLines[i]).Trim();
            // Keeps the text after the first ')' and strips a trailing run of dots and a number.
            // For example, "a) Red.....3" becomes "Red".
            string name = Regex.Replace(line.Substring(line.IndexOf(')') + 1), @"\.+\s*\d+\s*$", "").Trim();
            list.Add((name, (short)Ovl.U16(WinePrices + i * 2)));
        }
        return list;
    }

    /// <summary>
    /// Picks one of two overlay address words by the player's sex.
    /// </summary>
    private static string Sir(DataOvl ovl, bool female) => ovl.CStr(female ? 39622 : 39618);

    /// <summary>The header, the six sorts and the choice line.</summary>
    public string WineListText(bool female)
    {
        // Header line with the address word, then each wine line on its own line, then the choice
        // prompt.
        var sb = new StringBuilder(Ovl.CStr(WineList).Replace("\n", " ") + Sir(Ovl, female) + ".");
        foreach (int line in WineLines) sb.Append("\n").Append(Ovl.CStr(line).Trim());
        sb.Append("\n").Append(Ovl.CStr(WineChoice).Trim());
        return sb.ToString();
    }

    /// <summary>
    /// The leading quote of the stored text is removed and then added back outside, so the line has
    /// exactly one opening quote.
    /// </summary>
    public string FineWine(bool female) => "\"" + Ovl.CStr(FineChoice).Replace("\n", " ").Trim().TrimStart('"') + Sir(Ovl, female) + ".\"";

    /// <summary>
    /// The meagre-stock line with shop fields filled in.
    /// </summary>
    public string MeagreStockText(ShopInfo s, int hour) => Dat(MeagreStock, s, hour);

    /// <summary>
    /// "That will be N gold for the ..." with the party size in words.
    /// </summary>
    public string ThatWillBeText(int price, int living, bool female)
    {
        // A living party of 2 to 6 is named in words. Any other size leaves the word out.
        string party = living is >= 2 and <= 6 ? new[] { "two", "three", "four", "five", "six" }[living - 2] : "";
        // The price is inserted as a number between two overlay fragments, and the address word
        // closes the sentence.
        return "\"" + Ovl.CStr(ThatWillBe) + price + Ovl.CStr(GoldForThe) + party + Ovl.CStr(39660).Replace("\n", " ") + Sir(Ovl, female) + ".";
    }

    /// <summary>
    /// Drops the stored opening quote and ends the line with the keeper's name.
    /// </summary>
    public string CantPayText(ShopInfo s) => Ovl.CStr(CantPay).Replace("\n", " ").Trim().TrimStart('"').Trim() + s.Keeper + ".";

    public string EnjoyText => "\"" + Ovl.CStr(Enjoy).Replace("\n", " ").Trim();

    public string EnoughText(ShopInfo s, bool female)
        => Ovl.CStr(BegPardon).Replace("\n", " ").Trim() + Sir(Ovl, female) + ",\" says "
        + s.Keeper + Ovl.CStr(EnoughToDrink).Replace("\n", " ").Trim();

    public string AnythingElseForThee => Ovl.CStr(AnythingElseTavern).Replace("\n", " ").Trim();

    public string LoreQuestion(bool female) => "\"" + Ovl.CStr(Lore).Replace("\n", " ") + Sir(Ovl, female) + "?\"";

    public string CannotHelpText => Ovl.CStr(CannotHelp).Replace("\n", " ").Trim();

    /// <summary>
    /// The first rumour whose keyword starts a word of the answer,
    /// matched case-insensitively, or null.
    /// </summary>
    public Rumour FindRumour(string answer)
    {
        // Null or empty answers match nothing.
        if (string.IsNullOrEmpty(answer)) return null;
        // Only the first 15 characters of the answer are searched.
        if (answer.Length > DefaultIntelligence) answer = answer.Substring(0, DefaultIntelligence);
        // Rumours are tried in table order, so the lowest-numbered match wins.
        for (int i = 0; i < Rumours; i++)
        {
            string keyword = Ovl.PtrStr(RumourWords, i);
            // Only the keyword's first occurrence is tested, with case ignored.
            int at = answer.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase);
            // A match must start the answer or follow a space. For example, the keyword "king"
            // matches "the king" but not "seeking".
            if (at == 0 || (at > 0 && answer[at - 1] == ' '))
                return new Rumour
                {
                    Index = i,
                    Keyword = keyword,
                    Price = (short)Ovl.U16(RumourPrices + i * 2),
                    Person = Ovl.PtrStr(RumourPeople, i),
                    Place = Ovl.PtrStr(RumourPlaces, Ovl.U8(RumourPlaceIndex + i)),
                };
        }
        // No keyword starts any word of the answer.
        return null;
    }

    /// <summary>
    /// The rumour price fills the '%' field of the hazy line.
    /// </summary>
    public string RumourPrice(ShopInfo s, int hour, Rumour r)
        => Dat(Hazy, s, hour, r.Price) + " " + Ovl.CStr(FairNuff).Replace("\n", " ").Trim();

    /// <summary>
    /// The address word sits between the sorry text and the paying-customers line.
    /// </summary>
    public string OnlyPayingCustomers(ShopInfo s, int hour, bool female)
        => Ovl.CStr(Sorry) + Sir(Ovl, female) + Dat(PayingCustomers, s, hour);

    /// <summary>
    /// One of the four replies, with the rumour's person and place filled in.
    /// </summary>
    public string RumourAnswer(ShopInfo s, int hour, Rumour r, System.Random rnd)
    {
        // Picks one of four reply offsets at random.
        int off = Ovl.U16(RumourReplies + rnd.Next(4) * 2);
        return ShoppeDatWith(off, s, hour, r.Person, r.Place).Replace("\n", " ").Trim()
            + " says " + s.Keeper + ".";
    }

    /// <summary>A shoppe message whose place field names the given place.</summary>
    private string ShoppeDatWith(int offset, ShopInfo s, int hour, string item, string place)
    {
        // Builds a copy of the shop whose place name is the rumour's place, falling back to the
        // real place name or "", so '*' in the reply names that place.
        var a = new ShopInfo { Trade = s.Trade, Slot = s.Slot, Name = s.Name, Keeper = s.Keeper, Location = new Location { Name = place ?? s.Location?.Name ?? "" } };
        // The rumour's person is passed as the item, so it fills the '&' field.
        return ShoppeDat(offset, a, hour, 0, item);
    }

    /// <summary>
    /// Overlay offsets of the six wine lines, in menu order. They are used for both names and
    /// display.
    /// </summary>
    private static readonly int[] WineLines = { 39820, 39838, 39856, 39874, 39892, 39910 };
}

/// <summary>
/// One shop as resolved by `Of`: the trade and slot that index the price and text tables, plus the
/// place and the names used by the '#', '$' and '*' fields.
/// </summary>
public class ShopInfo
{
    public ShopTrade Trade;
    public int Slot;
    public Location Location;
    public string Name;
    public string Keeper;
}

/// <summary>
/// One shelf entry from `Stock`. `Price` covers the whole bundle of `Quantity` items.
/// </summary>
public class Ware
{
    public int Item;
    public string Name;
    public int Price;
    /// <summary>
    /// Defaults to 1, so any ware built without a quantity is sold singly.
    /// </summary>
    public int Quantity = 1;
}
