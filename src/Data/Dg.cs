/*
 * Fixes one Int32 value per named global in a single static class with no methods or state, listed
 * in strictly ascending order from CrtNullArea at 0x0 to Stack at 0xbd40. Every member is const,
 * so the C# compiler copies its value into each referencing assembly at build time, and an edited
 * value reaches those assemblies only after they are rebuilt. The gap from one value to the next
 * is the room a global has before its neighbour begins. The comments below work out those gaps
 * wherever a run of names shares one spacing.
 */
using System;

namespace Bretaheim.Data
{
    /// <summary>
    /// Named constants for the DART globals in DSEG.
    /// </summary>
    public static class Dg
    {
        /// <summary>
        /// The only zero value; ArmourNames follows 0x42 (66) bytes later.
        /// </summary>
        public const Int32 CrtNullArea = 0x0;
        /// <summary>
        /// The text blocks from ArmourNames to FileNames sit back to back, each ending where the
        /// next name begins. WeaponNames - ArmourNames = 0xe8 - 0x42 = 0xa6, so the first block has
        /// 166 bytes, and growing any block overruns the next.
        /// </summary>
        public const Int32 ArmourNames = 0x42;
        public const Int32 WeaponNames = 0xe8;
        public const Int32 RingAmuletNames = 0x169;
        public const Int32 CreatureNames = 0x1c3;
        public const Int32 CreatureNamesCaps = 0x31b;
        public const Int32 ScrollAbbrevs = 0x480;
        public const Int32 SpecialItemNames = 0x4b3;
        public const Int32 MoonstoneNames = 0x4de;
        public const Int32 ShardNames = 0x4f6;
        public const Int32 QuestItemNames = 0x51f;
        public const Int32 EquipShortNames = 0x562;
        public const Int32 PotionColours = 0x67c;
        public const Int32 ReagentNames = 0x6ac;
        public const Int32 SpellNames = 0x6f9;
        public const Int32 ClassNames = 0x8b4;
        public const Int32 HealthNames = 0x908;
        public const Int32 RuneSyllables = 0x931;
        public const Int32 SpellSyllableCodes = 0x995;
        public const Int32 TownNamesCaps = 0xa3d;
        public const Int32 DungeonNamesCaps = 0xb4e;
        public const Int32 VirtueNames = 0xb88;
        public const Int32 Mantras = 0xbd0;
        /// <summary>
        /// ShopNames runs 0xeea - 0xbee = 0x2fc (764) bytes to ShopkeeperNames, and ShopkeeperNames
        /// runs 0x103c - 0xeea = 0x152 (338) bytes to TlkCompressedWords.
        /// </summary>
        public const Int32 ShopNames = 0xbee;
        public const Int32 ShopkeeperNames = 0xeea;
        public const Int32 TlkCompressedWords = 0x103c;
        public const Int32 FileNames = 0x128a;
        public const Int32 StrBritDat2 = 0x1393;
        public const Int32 StrUnderDat = 0x139c;
        /// <summary>
        /// Each Unk value repeats the hex digits of its own name, here 0x13a6, so moving a value
        /// without renaming it leaves the two out of step.
        /// </summary>
        public const Int32 Unk13a6 = 0x13a6;
        /// <summary>
        /// UiColor0 to UiColorMoon step by 2 (0x13ae, 0x13b0, up to 0x13ba), giving each two bytes;
        /// MonsterStats at 0x13bd leaves three bytes after UiColorMoon.
        /// </summary>
        public const Int32 UiColor0 = 0x13ae;
        public const Int32 UiColor1 = 0x13b0;
        public const Int32 UiColor2 = 0x13b2;
        public const Int32 UiColor3 = 0x13b4;
        public const Int32 UiColor4 = 0x13b6;
        public const Int32 UiColorSun = 0x13b8;
        public const Int32 UiColorMoon = 0x13ba;
        /// <summary>
        /// MonsterStats spans only 5 bytes before MonsterGroupSize at 0x13c2, which spans 0x153c -
        /// 0x13c2 = 0x17a (378) bytes before MonsterFlags.
        /// </summary>
        public const Int32 MonsterStats = 0x13bd;
        public const Int32 MonsterGroupSize = 0x13c2;
        public const Int32 MonsterFlags = 0x153c;
        public const Int32 Unk159c = 0x159c;
        /// <summary>
        /// ItemAttack spans 0x1634 - 0x15fc = 0x38 (56) bytes, ItemDefense 0x30 (48) and ItemRange
        /// 0x37 (55) before Unk169b, so the three tables differ in room.
        /// </summary>
        public const Int32 ItemAttack = 0x15fc;
        public const Int32 ItemDefense = 0x1634;
        public const Int32 ItemRange = 0x1664;
        public const Int32 Unk169b = 0x169b;
        public const Int32 MonsterAltType = 0x16d4;
        /// <summary>
        /// CombatMonsterX and CombatMonsterY each span 0x10 (16) bytes; CombatPartyX and
        /// CombatPartyY sit 8 apart, each followed 6 bytes later by an Unk value (0x172a, 0x1732).
        /// </summary>
        public const Int32 CombatMonsterX = 0x1704;
        public const Int32 CombatMonsterY = 0x1714;
        public const Int32 CombatPartyX = 0x1724;
        public const Int32 Unk172a = 0x172a;
        public const Int32 CombatPartyY = 0x172c;
        public const Int32 Unk1732 = 0x1732;
        public const Int32 EquipmentNames2 = 0x174c;
        /// <summary>
        /// NamePtrs, CreatureNamePtrs and MonsterNamePtrs each span 0x60 (96) bytes, the third
        /// ending at ScrollNamePtrs (0x18b6 + 0x60 = 0x1916).
        /// </summary>
        public const Int32 NamePtrs = 0x17f6;
        public const Int32 CreatureNamePtrs = 0x1856;
        public const Int32 MonsterNamePtrs = 0x18b6;
        public const Int32 ScrollNamePtrs = 0x1916;
        public const Int32 SpecialItemNamePtrs = 0x1936;
        public const Int32 ShortNamePtrs = 0x1962;
        public const Int32 PotionNamePtrs = 0x19c2;
        public const Int32 ReagentNamePtrs = 0x19d2;
        public const Int32 SpellNamePtrs = 0x19e2;
        public const Int32 ClassNamePtrs = 0x1a42;
        public const Int32 Unk1a58 = 0x1a58;
        public const Int32 HealthNamePtrs = 0x1a68;
        public const Int32 Unk1a74 = 0x1a74;
        public const Int32 Unk1a7e = 0x1a7e;
        public const Int32 Unk1aa8 = 0x1aa8;
        public const Int32 CreatureUnk1ae8 = 0x1ae8;
        public const Int32 AnimScripts = 0x1b18;
        public const Int32 AnimScriptIndex = 0x1bc8;
        public const Int32 Unk1bfb = 0x1bfb;
        public const Int32 RuneSyllablePtrs = 0x1bfc;
        public const Int32 SpellCodePtrs = 0x1c30;
        public const Int32 SpellUnk1c90 = 0x1c90;
        public const Int32 SpellUnk1cc0 = 0x1cc0;
        public const Int32 Unk1cf0 = 0x1cf0;
        public const Int32 TileClass1d1a = 0x1d1a;
        /// <summary>
        /// The four MapFileStart values step by 8, and the last ends exactly at LocationNamePtrs
        /// (0x1e32 + 8 = 0x1e3a).
        /// </summary>
        public const Int32 MapFileStartTowne = 0x1e1a;
        public const Int32 MapFileStartDwelling = 0x1e22;
        public const Int32 MapFileStartCastle = 0x1e2a;
        public const Int32 MapFileStartKeep = 0x1e32;
        /// <summary>
        /// LocationNamePtrs spans 0x50 (80) bytes, twice the 0x28 (40) of LocationX, while
        /// LocationY gets only 0x26 (38) before MoonPhaseTable at 0x1ed8, which itself spans 2.
        /// </summary>
        public const Int32 LocationNamePtrs = 0x1e3a;
        public const Int32 LocationX = 0x1e8a;
        public const Int32 LocationY = 0x1eb2;
        public const Int32 MoonPhaseTable = 0x1ed8;
        public const Int32 MoonPhases = 0x1eda;
        public const Int32 Unk1f12 = 0x1f12;
        public const Int32 Unk1f42 = 0x1f42;
        public const Int32 VirtueMantraPtrs = 0x1f4e;
        /// <summary>
        /// ShrineX and ShrineY each span 8 bytes, ShrineY ending at LightBeamPattern, which then
        /// runs 0x217e - 0x1f7e = 0x200 (512) bytes to Beam1X.
        /// </summary>
        public const Int32 ShrineX = 0x1f6e;
        public const Int32 ShrineY = 0x1f76;
        public const Int32 LightBeamPattern = 0x1f7e;
        /// <summary>
        /// Beam1X to Beam2Y step by 2; BeamFrame at 0x2186 has one byte before Unk2187.
        /// </summary>
        public const Int32 Beam1X = 0x217e;
        public const Int32 Beam1Y = 0x2180;
        public const Int32 Beam2X = 0x2182;
        public const Int32 Beam2Y = 0x2184;
        public const Int32 BeamFrame = 0x2186;
        public const Int32 Unk2187 = 0x2187;
        /// <summary>
        /// ShopNamePtrs and ShopkeeperNamePtrs each span 0x100 (256) bytes; ShopTowns spans 0x80
        /// (128) before Unk244a.
        /// </summary>
        public const Int32 ShopNamePtrs = 0x21ca;
        public const Int32 ShopkeeperNamePtrs = 0x22ca;
        public const Int32 ShopTowns = 0x23ca;
        public const Int32 Unk244a = 0x244a;
        public const Int32 Unk2452 = 0x2452;
        public const Int32 Unk24d6 = 0x24d6;
        /// <summary>
        /// ViewDirty has two bytes before TlkWordPtrs, which spans 0x25ea - 0x24e8 = 0x102 (258)
        /// bytes before RawFileNames.
        /// </summary>
        public const Int32 ViewDirty = 0x24e6;
        public const Int32 TlkWordPtrs = 0x24e8;
        public const Int32 RawFileNames = 0x25ea;
        public const Int32 MapDatNames = 0x2626;
        public const Int32 MapDatNamePtrs = 0x2652;
        public const Int32 StrMainoutMove = 0x265a;
        public const Int32 StrLeavePrompt = 0x2690;
        public const Int32 StrMainoutAttack = 0x26d6;
        public const Int32 Unk2742 = 0x2742;
        public const Int32 StrTrapMessages = 0x2768;
        public const Int32 ShadowlordNamePtrs = 0x27dc;
        public const Int32 StrArrest = 0x27e2;
        public const Int32 StrMainoutMisc = 0x2898;
        public const Int32 MainoutVars = 0x28c5;
        public const Int32 StrShipMove = 0x2946;
        public const Int32 StrDirNames2 = 0x29bc;
        public const Int32 Unk29f5 = 0x29f5;
        public const Int32 StrEncounter = 0x29fe;
        public const Int32 StrBritDat3 = 0x2a4a;
        public const Int32 StrDungeonDat = 0x2a53;
        public const Int32 StrEnterLocation = 0x2a5f;
        public const Int32 StrMainoutMisc2 = 0x2b1d;
        public const Int32 StrShrineGate = 0x2b6b;
        public const Int32 DungeonDrawTables = 0x2bc0;
        public const Int32 StrDungeonEnter = 0x2c58;
        public const Int32 Unk2c76 = 0x2c76;
        public const Int32 StrDungeonDir = 0x2c7b;
        public const Int32 StrDungeonMove = 0x2ca8;
        public const Int32 StrDungeonMisc = 0x2d2d;
        public const Int32 StrDungeonTraps = 0x2d53;
        /// <summary>
        /// DungeonSignStart and DungeonSignCount each span 8 bytes; SignTileX and SignTileY are 0xc
        /// (12) apart, each followed 11 bytes later by an Unk value (0x2e03, 0x2e0f).
        /// </summary>
        public const Int32 DungeonSignStart = 0x2de8;
        public const Int32 DungeonSignCount = 0x2df0;
        public const Int32 SignTileX = 0x2df8;
        public const Int32 Unk2e03 = 0x2e03;
        public const Int32 SignTileY = 0x2e04;
        public const Int32 Unk2e0f = 0x2e0f;
        public const Int32 DungeonSignTextPtrs = 0x2e10;
        public const Int32 Unk2e26 = 0x2e26;
        /// <summary>
        /// FieldTop, FieldBottom, FieldLines and FieldLineWidth step by 8, the last ending at
        /// Unk2e62.
        /// </summary>
        public const Int32 FieldTop = 0x2e42;
        public const Int32 FieldBottom = 0x2e4a;
        public const Int32 FieldLines = 0x2e52;
        public const Int32 FieldLineWidth = 0x2e5a;
        public const Int32 Unk2e62 = 0x2e62;
        public const Int32 CaveDripY = 0x2e90;
        public const Int32 FountainCyclePx = 0x2ea4;
        public const Int32 FountainAnim6Px = 0x2ed4;
        public const Int32 FountainAnim7Px = 0x2ef2;
        public const Int32 FountainAnim8Px = 0x2f0a;
        public const Int32 FountainCyclePx2 = 0x2f10;
        public const Int32 Unk2f16 = 0x2f16;
        public const Int32 StrMoongateEnter = 0x2f31;
        public const Int32 StrStoryDat = 0x2f8d;
        public const Int32 Unk2f97 = 0x2f97;
        /// <summary>
        /// StoryLeftX to StoryRightX is 0x2a (42), StoryRightX to StoryTextOffsets 0x54 (84), and
        /// StoryTextOffsets to StoryPara1Y 0x2a again. From StoryPara1Y each name up to StoryHook
        /// steps by 0x16 (22), as in 0x3056 - 0x3040, and StoryHook has 0x15 (21) bytes before
        /// Unk3105.
        /// </summary>
        public const Int32 StoryLeftX = 0x2f98;
        public const Int32 StoryRightX = 0x2fc2;
        public const Int32 StoryTextOffsets = 0x3016;
        public const Int32 StoryPara1Y = 0x3040;
        public const Int32 StoryPara2Y = 0x3056;
        public const Int32 StoryFirstLineX = 0x306c;
        public const Int32 StoryTextY = 0x3082;
        public const Int32 StoryImageIndex = 0x3098;
        public const Int32 StoryNumber = 0x30ae;
        public const Int32 StoryPicX = 0x30c4;
        public const Int32 StoryPicY = 0x30da;
        public const Int32 StoryHook = 0x30f0;
        public const Int32 Unk3105 = 0x3105;
        public const Int32 StrMenu = 0x310c;
        public const Int32 StrFontFiles = 0x3182;
        public const Int32 StrIntroMisc = 0x31a4;
        public const Int32 StrSavedGam = 0x31e6;
        public const Int32 StrIntroText = 0x31f0;
        public const Int32 StrIntroSaves = 0x3644;
        public const Int32 Unk3655 = 0x3655;
        /// <summary>
        /// StrStatLabelPtrs spans 0x10 (16) bytes, and NpcWalkBitmaps spans 0x100 (256) before
        /// Unk3776.
        /// </summary>
        public const Int32 StrStatLabelPtrs = 0x3666;
        public const Int32 NpcWalkBitmaps = 0x3676;
        public const Int32 Unk3776 = 0x3776;
        /// <summary>
        /// SignFrameRowPtrs spans 0x12 (18) bytes before Unk3822; SignFrameRows, much further on,
        /// spans 0xa2 (162) before SignText.
        /// </summary>
        public const Int32 SignFrameRowPtrs = 0x3810;
        public const Int32 Unk3822 = 0x3822;
        /// <summary>
        /// BritChunkMap spans 0x3976 - 0x3876 = 0x100 (256) bytes before StrMainoutFiles.
        /// </summary>
        public const Int32 BritChunkMap = 0x3876;
        public const Int32 StrMainoutFiles = 0x3976;
        public const Int32 Unk3a05 = 0x3a05;
        public const Int32 StrPoisoned2 = 0x3a1b;
        public const Int32 Unk3a26 = 0x3a26;
        /// <summary>
        /// ReagentPrices and ReagentStock each span 0x28 (40) bytes, ItemPrices 0x60 (96) and
        /// ArmouryStock 0x48 (72) before Unk3b2a.
        /// </summary>
        public const Int32 ReagentPrices = 0x3a32;
        public const Int32 ReagentStock = 0x3a5a;
        public const Int32 ItemPrices = 0x3a82;
        public const Int32 ArmouryStock = 0x3ae2;
        public const Int32 Unk3b2a = 0x3b2a;
        /// <summary>
        /// From ShoppeTextOffsetsA to Unk3c2a the seven tables span, in order, 0x30, 8, 0x40, 0x40,
        /// 0x20, 0x10 and 0x10 bytes; InnWelcomeOffsets is the 8-byte one.
        /// </summary>
        public const Int32 ShoppeTextOffsetsA = 0x3b32;
        public const Int32 InnWelcomeOffsets = 0x3b62;
        public const Int32 ShoppeTextOffsetsB = 0x3b6a;
        public const Int32 ShoppeTextOffsetsC = 0x3baa;
        public const Int32 ShoppeOffsetsD = 0x3bea;
        public const Int32 ShoppeOffsetsE = 0x3c0a;
        public const Int32 StrTavernPtrs = 0x3c1a;
        public const Int32 Unk3c2a = 0x3c2a;
        public const Int32 ItemDescOffsets = 0x3c42;
        public const Int32 StrShopBuyPtrs = 0x3ca2;
        public const Int32 Unk3cba = 0x3cba;
        public const Int32 StrShopPtrsB = 0x3cda;
        public const Int32 StrShopPtrsC = 0x3cfa;
        public const Int32 StrShopPtrsD = 0x3d12;
        public const Int32 StrShopSellPtrs = 0x3d1e;
        public const Int32 StrNoNeed = 0x3d4a;
        public const Int32 Unk3d7c = 0x3d7c;
        /// <summary>
        /// The ending tables use smaller steps than the story tables. EndLeftX to EndRightX is 0xc
        /// (12), EndRightX to EndTextOffsets 0x18 (24), and EndTextOffsets to EndPara1Y 0xc. Every
        /// name from EndPara1Y through EndHook, and on to StrNumberWordPtrs, steps by 6.
        /// </summary>
        public const Int32 EndLeftX = 0x3da6;
        public const Int32 EndRightX = 0x3db2;
        public const Int32 EndTextOffsets = 0x3dca;
        public const Int32 EndPara1Y = 0x3dd6;
        public const Int32 EndPara2Y = 0x3ddc;
        public const Int32 EndFirstLineX = 0x3de2;
        public const Int32 EndTextY = 0x3de8;
        public const Int32 EndImageIndex = 0x3dee;
        public const Int32 EndStoryNumber = 0x3df4;
        public const Int32 EndPicX = 0x3dfa;
        public const Int32 EndPicY = 0x3e00;
        public const Int32 EndHook = 0x3e06;
        public const Int32 StrNumberWordPtrs = 0x3e0c;
        public const Int32 Unk3e64 = 0x3e64;
        /// <summary>
        /// HiddenObjectTile through HiddenObjectY step by 0x72 (114), as in 0x3eea - 0x3e78, and
        /// HiddenObjectY ends at Unk4124 after the same 0x72.
        /// </summary>
        public const Int32 HiddenObjectTile = 0x3e78;
        public const Int32 HiddenObjectQuality = 0x3eea;
        public const Int32 HiddenObjectLocation = 0x3f5c;
        public const Int32 HiddenObjectZ = 0x3fce;
        public const Int32 HiddenObjectX = 0x4040;
        public const Int32 HiddenObjectY = 0x40b2;
        public const Int32 Unk4124 = 0x4124;
        public const Int32 StrPotionScrollPtrs = 0x419c;
        public const Int32 Unk41bc = 0x41bc;
        public const Int32 StrCmdsCamp = 0x41d4;
        public const Int32 Unk4449 = 0x4449;
        public const Int32 StrShrine = 0x4479;
        public const Int32 Unk4501 = 0x4501;
        public const Int32 WordOfPowerPtrs = 0x4502;
        public const Int32 DungeonOpenTiles = 0x4512;
        public const Int32 Unk451a = 0x451a;
        public const Int32 StrCmdsMisc = 0x4521;
        public const Int32 Unk4592 = 0x4592;
        public const Int32 StrCast = 0x45a1;
        public const Int32 Unk4882 = 0x4882;
        public const Int32 StrUseItem = 0x489f;
        public const Int32 Unk4a99 = 0x4a99;
        public const Int32 StrZstatsPtrs = 0x4a9f;
        public const Int32 ZstatsKeyGrid = 0x4c1e;
        public const Int32 Unk4c35 = 0x4c35;
        /// <summary>
        /// DockX and DockY each span 4 bytes; InnBedX and InnBedY below each span 6, after
        /// InnRoomTextOffsets spans 0xc (12).
        /// </summary>
        public const Int32 DockX = 0x4d76;
        public const Int32 DockY = 0x4d7a;
        public const Int32 Unk4d7e = 0x4d7e;
        public const Int32 StrInn = 0x4d87;
        public const Int32 Unk4dc4 = 0x4dc4;
        public const Int32 StrInn2 = 0x4de0;
        public const Int32 InnRoomTextOffsets = 0x4e6e;
        public const Int32 InnBedX = 0x4e7a;
        public const Int32 InnBedY = 0x4e80;
        public const Int32 Unk4e86 = 0x4e86;
        public const Int32 StrInn3 = 0x4ea0;
        /// <summary>
        /// FontCharWidths spans 0x5145 - 0x50ea = 0x5b (91) bytes; FontSpaceWidth is a single byte
        /// before Unk5155.
        /// </summary>
        public const Int32 FontCharWidths = 0x50ea;
        public const Int32 Unk5145 = 0x5145;
        public const Int32 FontSpaceWidth = 0x5154;
        public const Int32 Unk5155 = 0x5155;
        public const Int32 CreateQuestionOffsets = 0x517e;
        /// <summary>
        /// CreateImageX and CreateImageY each span 8 bytes before Unk520c.
        /// </summary>
        public const Int32 CreateImageX = 0x51fc;
        public const Int32 CreateImageY = 0x5204;
        public const Int32 Unk520c = 0x520c;
        public const Int32 StrCrtFileInfo = 0x526c;
        /// <summary>
        /// CrtSavedInt0Vec spans 4 bytes. CrtSavedIntFlag and CrtSavedIntNum are single bytes, and
        /// CrtSavedIntVec and CrtRterrHook span 4 each, the latter ending at ForceCga.
        /// </summary>
        public const Int32 CrtSavedInt0Vec = 0x5273;
        public const Int32 CrtUnk5277 = 0x5277;
        public const Int32 CrtOsfile = 0x528e;
        public const Int32 CrtUnk52a2 = 0x52a2;
        public const Int32 CrtSavedIntFlag = 0x52b0;
        public const Int32 CrtSavedIntNum = 0x52b1;
        public const Int32 CrtSavedIntVec = 0x52b2;
        public const Int32 CrtRterrHook = 0x52b6;
        /// <summary>
        /// From ForceCga to CurColor the names step by 2, except ClipEnabled, which spans 4 before
        /// AdapterType, and CurColor, which spans 5 before EgaPalette.
        /// </summary>
        public const Int32 ForceCga = 0x52ba;
        public const Int32 CellW = 0x52bc;
        public const Int32 CellH = 0x52be;
        public const Int32 TileW = 0x52c0;
        public const Int32 TileH = 0x52c2;
        public const Int32 ClipEnabled = 0x52c4;
        public const Int32 AdapterType = 0x52c8;
        public const Int32 MachineClass = 0x52ca;
        public const Int32 PenX = 0x52cc;
        public const Int32 PenY = 0x52ce;
        public const Int32 ClipXmin = 0x52d0;
        public const Int32 ClipXmax = 0x52d2;
        public const Int32 ClipYmin = 0x52d4;
        public const Int32 ClipYmax = 0x52d6;
        public const Int32 DrawPage = 0x52d8;
        public const Int32 CurColor = 0x52da;
        /// <summary>
        /// EgaPalette spans 0x10 (16) bytes before FlagEga; FlagEga, FlagTandy and FlagHerc step by
        /// 2.
        /// </summary>
        public const Int32 EgaPalette = 0x52df;
        public const Int32 FlagEga = 0x52ef;
        public const Int32 FlagTandy = 0x52f1;
        public const Int32 FlagHerc = 0x52f3;
        /// <summary>
        /// ClipStepDx to ClipY2 step by 2, and ClipY2 spans 4 before SavedVideoMode.
        /// </summary>
        public const Int32 ClipStepDx = 0x52f6;
        public const Int32 ClipStepDy = 0x52f8;
        public const Int32 ClipX1 = 0x52fa;
        public const Int32 ClipY1 = 0x52fc;
        public const Int32 ClipX2 = 0x52fe;
        public const Int32 ClipY2 = 0x5300;
        public const Int32 SavedVideoMode = 0x5304;
        /// <summary>
        /// PicWidths and PicHeights each span 0xe (14) bytes, PicHeights ending at StrTandy.
        /// </summary>
        public const Int32 PicWidths = 0x5306;
        public const Int32 PicHeights = 0x5314;
        public const Int32 StrTandy = 0x5322;
        /// <summary>
        /// DrvNames and the four driver strings after it each span 8 bytes, the last ending at
        /// DrvEntryOff (0x5348 + 8 = 0x5350).
        /// </summary>
        public const Int32 DrvNames = 0x5328;
        public const Int32 StrCgaDrv = 0x5330;
        public const Int32 StrEgaDrv = 0x5338;
        public const Int32 StrT1kDrv = 0x5340;
        public const Int32 StrHerDrv = 0x5348;
        public const Int32 DrvEntryOff = 0x5350;
        public const Int32 DrvSeg = 0x5352;
        public const Int32 ScratchSeg = 0x5354;
        public const Int32 CpuSpeed = 0x5356;
        public const Int32 MemKb = 0x5358;
        public const Int32 TickCounter = 0x535a;
        public const Int32 LastDosError = 0x535c;
        /// <summary>
        /// TextWindows spans 6 bytes and TextWindowAttr 0x22 (34) before CurWindow; from CurWindow
        /// to FontSegs each name steps by 2.
        /// </summary>
        public const Int32 TextWindows = 0x535e;
        public const Int32 TextWindowAttr = 0x5364;
        public const Int32 CurWindow = 0x5386;
        public const Int32 CurFont = 0x5388;
        public const Int32 KeyFromKeypad = 0x538a;
        public const Int32 FlushAfterKey = 0x538c;
        public const Int32 CursorAdvance = 0x538e;
        public const Int32 CursorGlyphBase = 0x5390;
        public const Int32 CursorFrames = 0x5392;
        public const Int32 ErrorHook = 0x5394;
        public const Int32 ErrorHookSeg = 0x5396;
        public const Int32 FontSeg = 0x5398;
        public const Int32 CurWindowPtr = 0x539a;
        /// <summary>
        /// FontSegs spans 8 bytes; TextUnderline, TextCentred and TextInverse step by 2, while
        /// TextFg and TextBg take one byte each.
        /// </summary>
        public const Int32 FontSegs = 0x539c;
        public const Int32 TextUnderline = 0x53a4;
        public const Int32 TextCentred = 0x53a6;
        public const Int32 TextInverse = 0x53a8;
        public const Int32 TextFg = 0x53aa;
        public const Int32 TextBg = 0x53ab;
        /// <summary>
        /// LzwCodeMasks spans 8 bytes and LzwOrigSize 4. From LzwHandle to LzwCodeBits each name
        /// steps by 2, and LzwFirstChar and LzwLastChar are single bytes ending at
        /// StrOutOfMemoryFull.
        /// </summary>
        public const Int32 LzwCodeMasks = 0x53ac;
        public const Int32 LzwOrigSize = 0x53b4;
        public const Int32 LzwHandle = 0x53b8;
        public const Int32 LzwOutSeg = 0x53ba;
        public const Int32 LzwOutBaseSeg = 0x53bc;
        public const Int32 LzwInbufSeg = 0x53be;
        public const Int32 LzwDictSeg = 0x53c0;
        public const Int32 LzwOutOff = 0x53c2;
        public const Int32 LzwBitpos = 0x53c4;
        public const Int32 LzwCode = 0x53c6;
        public const Int32 LzwPrevCode = 0x53c8;
        public const Int32 LzwSavedCode = 0x53ca;
        public const Int32 LzwNextCode = 0x53cc;
        public const Int32 LzwStackCnt = 0x53ce;
        public const Int32 LzwCodeLimit = 0x53d0;
        public const Int32 LzwCodeBits = 0x53d2;
        public const Int32 LzwFirstChar = 0x53d4;
        public const Int32 LzwLastChar = 0x53d5;
        public const Int32 StrOutOfMemoryFull = 0x53d6;
        public const Int32 StrOutOfMemory = 0x53e6;
        public const Int32 GlyphBackup = 0x53ea;
        /// <summary>
        /// Pow10 spans 4 bytes and Pow10Digits 8 before CursorFrame; Pow10Alt, far below, spans 0xa
        /// (10) before MissilePassBitmap.
        /// </summary>
        public const Int32 Pow10 = 0x5400;
        public const Int32 Pow10Digits = 0x5404;
        public const Int32 CursorFrame = 0x540c;
        public const Int32 ScanTable = 0x540e;
        public const Int32 ScanXlat = 0x5416;
        public const Int32 CurDrive = 0x541e;
        public const Int32 RandSeed = 0x5420;
        public const Int32 DelayInner = 0x5422;
        public const Int32 DelayOuter = 0x5424;
        /// <summary>
        /// DelayShiftTable spans 0x22 (34) bytes before TickCount; from TickCount through NoiseSeed
        /// the names step by 2, and DiskDriveSet is a single byte.
        /// </summary>
        public const Int32 DelayShiftTable = 0x5426;
        public const Int32 TickCount = 0x5448;
        public const Int32 TickTarget = 0x544a;
        public const Int32 SavedInt1cSeg = 0x544c;
        public const Int32 SavedInt1cOff = 0x544e;
        public const Int32 SndOuter = 0x5450;
        public const Int32 SndInner = 0x5452;
        public const Int32 SndDelayUnit = 0x5454;
        public const Int32 NoiseElapsed = 0x5456;
        public const Int32 NoiseOuter = 0x5458;
        public const Int32 NoiseInner = 0x545a;
        public const Int32 NoiseSeed = 0x545c;
        public const Int32 DiskDriveSet = 0x545e;
        public const Int32 StrInsertDisk = 0x545f;
        public const Int32 StrGold = 0x54b6;
        public const Int32 StrFood = 0x54ba;
        public const Int32 StrShip = 0x54bd;
        public const Int32 StrDatePrefix = 0x54c3;
        public const Int32 StrStarving = 0x54c8;
        /// <summary>
        /// ImpassableBitmap spans 0x20 (32) bytes, 256 bits, as does MissilePassBitmap (0x6a34 -
        /// 0x6a14); MoveClassTable spans 0x40 (64) and WaterDirMask 0x14 (20).
        /// </summary>
        public const Int32 ImpassableBitmap = 0x54d4;
        public const Int32 MoveClassTable = 0x54f4;
        public const Int32 WaterDirMask = 0x5534;
        public const Int32 Unk5548 = 0x5548;
        public const Int32 StrSelect = 0x5554;
        /// <summary>
        /// StrWindNames through StrWinds step by 6; StrWinds, StrAcid, StrPoison and StrBomb then
        /// span 7, 7, 9 and 7, and StrGas spans 6 before TrapTypeTable.
        /// </summary>
        public const Int32 StrWindNames = 0x555c;
        public const Int32 StrWindNorth = 0x5562;
        public const Int32 StrWindSouth = 0x5568;
        public const Int32 StrWindEast = 0x556e;
        public const Int32 StrWindWest = 0x5574;
        public const Int32 StrWinds = 0x557a;
        public const Int32 StrAcid = 0x5581;
        public const Int32 StrPoison = 0x5588;
        public const Int32 StrBomb = 0x5591;
        public const Int32 StrGas = 0x5598;
        public const Int32 TrapTypeTable = 0x559e;
        /// <summary>
        /// Names with a SaveUnk or RamUnk prefix carry their distance from SaveGame in their hex
        /// digits. SaveUnk213 is 0x57b9 - 0x55a6 = 0x213 and RamUnk1060 is 0x6606 - 0x55a6 =
        /// 0x1060, so shifting SaveGame alone leaves them out of step.
        /// </summary>
        public const Int32 SaveGame = 0x55a6;
        /// <summary>
        /// The Party names sit at small offsets into one block starting here, such as PartyName4 at
        /// Party + 4, PartyClass at + 0xa and PartyAmulet at + 0x1e. Food begins 0x57a8 - 0x55a8 =
        /// 0x200 (512) bytes past Party, so every Party field lies in that span.
        /// </summary>
        public const Int32 Party = 0x55a8;
        public const Int32 PartyName4 = 0x55ac;
        public const Int32 PartyClass = 0x55b2;
        public const Int32 PartyStatus = 0x55b3;
        public const Int32 PartyDex = 0x55b5;
        public const Int32 PartyHp = 0x55b8;
        public const Int32 PartyMaxHp = 0x55ba;
        public const Int32 PartyMonthsAtInn = 0x55bf;
        public const Int32 PartyHelmet = 0x55c1;
        public const Int32 PartyRing = 0x55c5;
        public const Int32 PartyAmulet = 0x55c6;
        /// <summary>
        /// Food and Gold span 2 bytes each; from Keys to SandalwoodBox each name takes a single
        /// byte, ending at Inventory.
        /// </summary>
        public const Int32 Food = 0x57a8;
        public const Int32 Gold = 0x57aa;
        public const Int32 Keys = 0x57ac;
        public const Int32 Gems = 0x57ad;
        public const Int32 Torches = 0x57ae;
        public const Int32 Grapple = 0x57af;
        public const Int32 MagicCarpets = 0x57b0;
        public const Int32 SkullKeys = 0x57b1;
        public const Int32 SkullKeyDay = 0x57b2;
        public const Int32 AmuletLb = 0x57b3;
        public const Int32 CrownLb = 0x57b4;
        public const Int32 Sceptre = 0x57b5;
        public const Int32 ShardFalsehood = 0x57b6;
        public const Int32 ShardHatred = 0x57b7;
        public const Int32 ShardCowardice = 0x57b8;
        public const Int32 SaveUnk213 = 0x57b9;
        public const Int32 Spyglasses = 0x57ba;
        public const Int32 HmsCapePlans = 0x57bb;
        public const Int32 Sextants = 0x57bc;
        public const Int32 PocketWatch = 0x57bd;
        public const Int32 BlackBadge = 0x57be;
        public const Int32 SandalwoodBox = 0x57bf;
        /// <summary>
        /// Inventory and MixedSpells span 0x30 (48) each; Scrolls, Potions, the four Moonstone
        /// values and Reagents span 8 each, ending at HarvestDay.
        /// </summary>
        public const Int32 Inventory = 0x57c0;
        public const Int32 MixedSpells = 0x57f0;
        public const Int32 Scrolls = 0x5820;
        public const Int32 Potions = 0x5828;
        public const Int32 MoonstoneX = 0x5830;
        public const Int32 MoonstoneY = 0x5838;
        public const Int32 MoonstoneLoc = 0x5840;
        public const Int32 MoonstoneZ = 0x5848;
        public const Int32 Reagents = 0x5850;
        /// <summary>
        /// HarvestDay spans 3 bytes and PartyCount 1; HiddenObjectFlags spans 0xf (15) bytes and
        /// SaveUnk2c5 9 before Year.
        /// </summary>
        public const Int32 HarvestDay = 0x5858;
        public const Int32 PartyCount = 0x585b;
        public const Int32 HiddenObjectFlags = 0x585c;
        public const Int32 SaveUnk2c5 = 0x586b;
        /// <summary>
        /// Year, ActiveMonsters and ActivePcs span 2 bytes each.
        /// </summary>
        public const Int32 Year = 0x5874;
        public const Int32 ActiveMonsters = 0x5876;
        public const Int32 ActivePcs = 0x5878;
        /// <summary>
        /// From StatusIcon to MonsterInterference the names step by one byte, except SaveUnk2e3 and
        /// SaveUnk2e9, which each span 2.
        /// </summary>
        public const Int32 StatusIcon = 0x587a;
        public const Int32 ActiveMember = 0x587b;
        public const Int32 TransportTile = 0x587c;
        public const Int32 Month = 0x587d;
        public const Int32 Day = 0x587e;
        public const Int32 Hour = 0x587f;
        public const Int32 HourPrev = 0x5880;
        public const Int32 Minute = 0x5881;
        public const Int32 SaveUnk2dc = 0x5882;
        public const Int32 WindTimer = 0x5883;
        public const Int32 ClockChimes = 0x5884;
        public const Int32 TrammelPhase = 0x5885;
        public const Int32 FeluccaPhase = 0x5886;
        public const Int32 MoongateHeight = 0x5887;
        public const Int32 Karma = 0x5888;
        public const Int32 SaveUnk2e3 = 0x5889;
        public const Int32 TurnCounter = 0x588b;
        public const Int32 HoursUntilHeal = 0x588c;
        public const Int32 SaveUnk2e7 = 0x588d;
        public const Int32 ProtectionTurns = 0x588e;
        public const Int32 SaveUnk2e9 = 0x588f;
        public const Int32 AnimateFlag = 0x5891;
        public const Int32 WindDir = 0x5892;
        public const Int32 Location = 0x5893;
        public const Int32 LocationBackup = 0x5894;
        public const Int32 PartyZ = 0x5895;
        public const Int32 PartyX = 0x5896;
        public const Int32 PartyY = 0x5897;
        public const Int32 CrosshairVisible = 0x5898;
        public const Int32 CrosshairX = 0x5899;
        public const Int32 CrosshairY = 0x589a;
        public const Int32 ChunkX = 0x589b;
        public const Int32 ChunkY = 0x589c;
        public const Int32 AttackWeapon = 0x589d;
        public const Int32 ActiveCombatant = 0x589e;
        public const Int32 FocusBlink = 0x589f;
        public const Int32 CombatExit = 0x58a0;
        public const Int32 CombatFlags = 0x58a1;
        public const Int32 CombatStateFlags = 0x58a2;
        public const Int32 NoMoreEnemies = 0x58a3;
        public const Int32 MapUpdateEnabled = 0x58a4;
        public const Int32 LightLevel = 0x58a5;
        public const Int32 LightSpellTurns = 0x58a6;
        public const Int32 TorchTurns = 0x58a7;
        /// <summary>
        /// MonsterInterference spans 0x20 (32) bytes before ShadowlordLoc, which spans 3.
        /// </summary>
        public const Int32 MonsterInterference = 0x58a8;
        public const Int32 ShadowlordLoc = 0x58c8;
        public const Int32 SaveUnk325 = 0x58cb;
        public const Int32 ShrineQuests = 0x58cc;
        public const Int32 SaveUnk327 = 0x58cd;
        public const Int32 ShrineQuestsDone = 0x58ce;
        public const Int32 SaveUnk329 = 0x58cf;
        /// <summary>
        /// DungeonOpen and ShrineDestroyed span 8 bytes each and DungeonRoomsCleared 0xe (14)
        /// before AnnotationX.
        /// </summary>
        public const Int32 DungeonOpen = 0x58d0;
        public const Int32 ShrineDestroyed = 0x58d8;
        public const Int32 DungeonRoomsCleared = 0x58e0;
        /// <summary>
        /// AnnotationX, AnnotationY and AnnotationTile span 0x20 (32) each; from AnnotationCount
        /// through SaveUnk3b3 every name takes one byte.
        /// </summary>
        public const Int32 AnnotationX = 0x58ee;
        public const Int32 AnnotationY = 0x590e;
        public const Int32 AnnotationTile = 0x592e;
        public const Int32 AnnotationCount = 0x594e;
        public const Int32 DoorTile = 0x594f;
        public const Int32 DoorX = 0x5950;
        public const Int32 DoorY = 0x5951;
        public const Int32 DoorTimer = 0x5952;
        public const Int32 BoughtShipX = 0x5953;
        public const Int32 BoughtShipY = 0x5954;
        public const Int32 SailDir = 0x5955;
        public const Int32 PromptAtTurnEnd = 0x5956;
        public const Int32 DrunkMoves = 0x5957;
        public const Int32 SaveUnk3b2 = 0x5958;
        public const Int32 SaveUnk3b3 = 0x5959;
        /// <summary>
        /// DungeonMap spans 0x200 (512) bytes, and NpcKilledFlags and NpcMetFlags span 0x80 (128)
        /// each.
        /// </summary>
        public const Int32 DungeonMap = 0x595a;
        public const Int32 NpcKilledFlags = 0x5b5a;
        public const Int32 NpcMetFlags = 0x5bda;
        /// <summary>
        /// MonsterTable through MonsterSlot1 are nine consecutive bytes, 0x5c5a to 0x5c62, at the
        /// start of a 0x100 (256) byte span that ends at SaveUnk7b4 (0x5d5a), which then spans 4
        /// before NpcSchedules.
        /// </summary>
        public const Int32 MonsterTable = 0x5c5a;
        public const Int32 PartyVehicleTile = 0x5c5b;
        public const Int32 MonsterX = 0x5c5c;
        public const Int32 MonsterY = 0x5c5d;
        public const Int32 MonsterZ = 0x5c5e;
        public const Int32 ShipHull = 0x5c5f;
        public const Int32 MonsterAnimState = 0x5c60;
        public const Int32 MonsterTarget = 0x5c61;
        public const Int32 MonsterSlot1 = 0x5c62;
        public const Int32 SaveUnk7b4 = 0x5d5a;
        /// <summary>
        /// NpcSchedules and NpcStates span 0x200 (512) bytes each, NpcMoveLists 0x400 (1024),
        /// NpcMovePtrs 0x40 (64), NpcTypes 0x20 (32) and SaveUnk1018 0x44 (68) before
        /// DungeonDirCopy.
        /// </summary>
        public const Int32 NpcSchedules = 0x5d5e;
        public const Int32 NpcStates = 0x5f5e;
        public const Int32 NpcMoveLists = 0x615e;
        public const Int32 NpcMovePtrs = 0x655e;
        public const Int32 NpcTypes = 0x659e;
        public const Int32 SaveUnk1018 = 0x65be;
        /// <summary>
        /// DungeonDirCopy through BoughtVessel are single bytes, and RamUnk1060 spans 2 before Map.
        /// </summary>
        public const Int32 DungeonDirCopy = 0x6602;
        public const Int32 DungeonFacing = 0x6603;
        public const Int32 DungeonStyle = 0x6604;
        public const Int32 BoughtVessel = 0x6605;
        public const Int32 RamUnk1060 = 0x6606;
        /// <summary>
        /// Map, MapChunkTr, MapChunkBl and MapChunkBr start 0x100 (256) bytes apart. MapLastCell is
        /// Map + 0x3ff (0x6a07 - 0x6608), the final byte of that 0x400 (1024) byte run, directly
        /// before TunePos.
        /// </summary>
        public const Int32 Map = 0x6608;
        public const Int32 MapChunkTr = 0x6708;
        public const Int32 MapChunkBl = 0x6808;
        public const Int32 MapChunkBr = 0x6908;
        public const Int32 MapLastCell = 0x6a07;
        /// <summary>
        /// TunePos and AmbientFrame span 2 bytes each; TuneNotes spans 0x12 (18) and TuneSequence
        /// 0x36 (54) before AnimFrameCounter.
        /// </summary>
        public const Int32 TunePos = 0x6a08;
        public const Int32 Pow10Alt = 0x6a0a;
        public const Int32 MissilePassBitmap = 0x6a14;
        public const Int32 AmbientFrame = 0x6a34;
        public const Int32 TuneNotes = 0x6a36;
        public const Int32 TuneSequence = 0x6a48;
        public const Int32 AnimFrameCounter = 0x6a7e;
        /// <summary>
        /// DawnLightTable spans 6 bytes, OpaqueTiles 0x14 (20) and LightSourceTiles 0xa (10).
        /// StrfindNeedleLen and StrfindLimit span 2 each, and ViewDistSq spans 0x24 (36) before
        /// CrtInitTable.
        /// </summary>
        public const Int32 DawnLightTable = 0x6a80;
        public const Int32 OpaqueTiles = 0x6a86;
        public const Int32 LightSourceTiles = 0x6a9a;
        public const Int32 StrfindNeedleLen = 0x6aa4;
        public const Int32 StrfindLimit = 0x6aa6;
        public const Int32 ViewDistSq = 0x6aa8;
        public const Int32 CrtInitTable = 0x6acc;
        public const Int32 CrtFpTermHook = 0x6ace;
        public const Int32 StrOutsubsSea = 0x6ada;
        public const Int32 StrDungeonSigns = 0x6ba0;
        public const Int32 StrOutsubsMisc = 0x6c74;
        public const Int32 StrStatLabels = 0x6cf8;
        public const Int32 StrNpcFiles = 0x6d3a;
        public const Int32 StrNpcEvents = 0x6d74;
        public const Int32 Unk6dbd = 0x6dbd;
        public const Int32 StrTownCommands = 0x6dc0;
        public const Int32 StrCombatResults = 0x6eee;
        public const Int32 StrBlackthornCapture = 0x6fb8;
        public const Int32 StrStonegateRefuge = 0x70e2;
        public const Int32 StrLookWell = 0x71ea;
        public const Int32 StrWellHorseWords = 0x7242;
        public const Int32 StrLookFountain = 0x7274;
        public const Int32 StrLookSkyDungeons = 0x72f0;
        public const Int32 SignFrameRows = 0x7388;
        public const Int32 SignText = 0x742a;
        public const Int32 StrDnglook = 0x74e6;
        public const Int32 StrDnglook2 = 0x7662;
        public const Int32 StrLevelUp = 0x7744;
        public const Int32 StrShopCommon = 0x77e4;
        public const Int32 StrReagentShop = 0x79ae;
        public const Int32 StrShopBuy = 0x7ab6;
        public const Int32 StrArmourSuits = 0x7c50;
        public const Int32 StrShopSell = 0x7d32;
        public const Int32 StrShopGreet = 0x7f20;
        public const Int32 StrHealer = 0x805a;
        public const Int32 StrNumberWords = 0x821a;
        public const Int32 StrEndgame = 0x8332;
        public const Int32 StrLookobjDir = 0x849a;
        public const Int32 StrSearchFinds = 0x852a;
        public const Int32 StrSearchDungeon = 0x86cc;
        public const Int32 StrSearchFurniture = 0x893e;
        public const Int32 StrJimmyOpen = 0x8a48;
        public const Int32 StrLootNames = 0x8bea;
        public const Int32 StrGet = 0x8c3e;
        public const Int32 StrGet2 = 0x8de8;
        public const Int32 StrCmdsMix = 0x8f02;
        public const Int32 StrTownNpcLines = 0x9072;
        public const Int32 StrTalk = 0x9206;
        public const Int32 StrZstats = 0x96b4;
        public const Int32 StrReady = 0x97d2;
        public const Int32 StrCombatHits = 0x99a0;
        public const Int32 StrTavern = 0x9ace;
        public const Int32 StrRumourKeywords = 0x9cd4;
        public const Int32 StrRumourNames = 0x9d70;
        public const Int32 StrTavern2 = 0x9efc;
        public const Int32 StrCreate = 0xa010;
        public const Int32 StrCommands = 0xa110;
        public const Int32 StrDirNames = 0xa2a0;
        public const Int32 StrCamp = 0xa2c2;
        public const Int32 StrSetActive = 0xa396;
        public const Int32 StrNone = 0xa3a8;
        public const Int32 StrInvalid = 0xa3b0;
        public const Int32 StrBritDat = 0xa3ba;
        public const Int32 StrPlayer = 0xa3c4;
        public const Int32 StrDisabled = 0xa3ce;
        public const Int32 StrNone2 = 0xa3da;
        public const Int32 Str12Spaces = 0xa3e2;
        public const Int32 StrBritCbt = 0xa3f0;
        public const Int32 StrPirates = 0xa3fa;
        public const Int32 StrTwoNewlines = 0xa402;
        public const Int32 StrSceptreReclaimed = 0xa406;
        public const Int32 StrRingVanished = 0xa422;
        public const Int32 StrConflict = 0xa438;
        /// <summary>
        /// CrtRterrMsgs spans 0xa524 - 0xa452 = 0xd2 (210) bytes before BssStart.
        /// </summary>
        public const Int32 CrtRterrMsgs = 0xa452;
        /// <summary>
        /// BssStart is followed by a 0x499 (1177) byte gap to CurDisk, and every later value lies
        /// above it.
        /// </summary>
        public const Int32 BssStart = 0xa524;
        /// <summary>
        /// CurDisk spans 1 byte, DisplayMode 4, FloppyCount 6 and SoundEnabled 0x2c (44).
        /// MonsterTableBackupAa04 then spans 0xfe (254) before ViewTiles.
        /// </summary>
        public const Int32 CurDisk = 0xa9bd;
        public const Int32 DisplayMode = 0xa9be;
        public const Int32 FloppyCount = 0xa9c2;
        public const Int32 DiskDriveLetters = 0xa9c8;
        public const Int32 Disk1DriveLetter = 0xa9c9;
        public const Int32 Disk3DriveLetter = 0xa9cb;
        public const Int32 SoundEnabled = 0xa9ce;
        public const Int32 StatusDirty = 0xa9fa;
        public const Int32 MonsterTableBackupA9fc = 0xa9fc;
        public const Int32 MonsterTableBackupAa04 = 0xaa04;
        /// <summary>
        /// ViewTiles spans 0x162 (354) bytes, ViewObjects 0xb0 (176) and LightMap 0xa5 (165), and
        /// CombatMapCentre spans 0x363 (867) before OolBufferPtr.
        /// </summary>
        public const Int32 ViewTiles = 0xab02;
        public const Int32 ViewObjects = 0xac64;
        public const Int32 LightMap = 0xad14;
        public const Int32 CombatMapCentre = 0xadb9;
        /// <summary>
        /// OolBufferPtr spans 2 bytes, TileAnimMap and OolBuffer 0x100 (256) each, and
        /// OolBufferUnder 0x6f6 (1782) before CombatRoster.
        /// </summary>
        public const Int32 OolBufferPtr = 0xb11c;
        public const Int32 TileAnimMap = 0xb11e;
        public const Int32 OolBuffer = 0xb21e;
        public const Int32 OolBufferUnder = 0xb31e;
        /// <summary>
        /// CombatRoster through RosterY are eight consecutive bytes, 0xba14 to 0xba1b, at the start
        /// of a 0x100 (256) byte span ending at DungeonWallTile (0xbb14).
        /// </summary>
        public const Int32 CombatRoster = 0xba14;
        public const Int32 RosterInitiative = 0xba15;
        public const Int32 RosterFlags = 0xba16;
        public const Int32 RosterMember = 0xba17;
        public const Int32 RosterSlot = 0xba18;
        public const Int32 RosterTurnCounter = 0xba19;
        public const Int32 RosterX = 0xba1a;
        public const Int32 RosterY = 0xba1b;
        /// <summary>
        /// DungeonWallTile through IntroFlagBb18 are five consecutive single bytes.
        /// </summary>
        public const Int32 DungeonWallTile = 0xbb14;
        public const Int32 DungeonFloorTile = 0xbb15;
        public const Int32 TilesPatched = 0xbb16;
        public const Int32 DungeonFlags = 0xbb17;
        public const Int32 IntroFlagBb18 = 0xbb18;
        /// <summary>
        /// Stack is the largest value in the class, 0x228 (552) bytes above IntroFlagBb18.
        /// </summary>
        public const Int32 Stack = 0xbd40;
    }
}
