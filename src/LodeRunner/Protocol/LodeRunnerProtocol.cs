/*
 * Declares the message set used with the game server: the constructor registers each message type
 * with a direction and a fixed pair of integers, and the classes below define each message's
 * fields. Fields tagged Melvezo.Reply form the reply part of a request, and untagged fields are
 * the part that is sent. Types built on ChannelRequestBase carry such reply fields, while the
 * MessageBase types, ReportClientOption, the Call group and Echo, have none.
 */
using System.Collections.Generic;

namespace LodeRunner.Protocol
{
	public class LodeRunnerProtocol : Melvezo.SSEProtocol
	{
		public const string GAMENAME = "LodeRunner";
		public const string VERSION = "0.001.1";

		public LodeRunnerProtocol()
		{
			////
			//// Slot Operation
			////

			Add(typeof(UploadSlotReq), Melvezo.MessageDirection.ToServer, 1643388794, 265615399);
			// Each of the 24 message classes below is added exactly once, grouped as they are
			// declared; the integer pairs are literals passed unchanged to Add.
			Add(typeof(DownloadSlotReq), Melvezo.MessageDirection.ToServer, 2010721999, 686700013);
			Add(typeof(DeleteSlotReq), Melvezo.MessageDirection.ToServer, 782071734, 1026943267);
			Add(typeof(GetSlotStatesReq), Melvezo.MessageDirection.ToServer, 1650434300, -1697774795);

			////
			//// User Map Operation
			////

			Add(typeof(FetchDailyMapReq), Melvezo.MessageDirection.ToServer, -435797971, -1722224453);
			Add(typeof(FetchRandomMapReq), Melvezo.MessageDirection.ToServer, 582086965, 1308209254);
			Add(typeof(ReportUserMapPlayReq), Melvezo.MessageDirection.ToServer, 848565399, 73716203);

			////
			//// Champion Rank Operation
			////

			Add(typeof(FetchChampionRankReq), Melvezo.MessageDirection.ToServer, -5514827, -2034642304);
			Add(typeof(FetchChampionRanksReq), Melvezo.MessageDirection.ToServer, -417449862, 214948388);
			Add(typeof(ReportChampionPlayReq), Melvezo.MessageDirection.ToServer, -1013437839, 1050461467);

			////
			//// News Operation
			////

			Add(typeof(FetchNewsReq), Melvezo.MessageDirection.ToServer, 2048946282, -1814271654);

			////
			//// Game Condition Operation
			////

			Add(typeof(ReportClientOption), Melvezo.MessageDirection.ToServer, 879759519, -1571369587);
			Add(typeof(SyncGameProgressReq), Melvezo.MessageDirection.ToServer, -980321137, -1190953948);

			////
			//// Operation with Viewer
			////

			Add(typeof(CommandLineReq), Melvezo.MessageDirection.ToServer, 655254262, 1071203693);
			Add(typeof(DumpDocumentReq), Melvezo.MessageDirection.ToServer, -1234373154, 1035664513);
			Add(typeof(DumpTableReq), Melvezo.MessageDirection.ToServer, 426979475, -645307928);

			////
			//// Call
			////

			Add(typeof(ReloadGameOptionsCall), Melvezo.MessageDirection.ToServer, 1679810916, 0);
			// The two Call types that have no fields are the only ones given 0 as their second
			// number.
			Add(typeof(ResetDailyMapCall), Melvezo.MessageDirection.ToServer, -700439025, 0);
			Add(typeof(ResetChampionRankCall), Melvezo.MessageDirection.ToServer, 811438049, -1878057900);
			Add(typeof(ResetChampionRanksCall), Melvezo.MessageDirection.ToServer, -1104222405, -218950832);

			Add(typeof(DumpGoodMapRankReq), Melvezo.MessageDirection.ToServer, -64784816, -894880155);
			Add(typeof(GetRandomMapCountReq), Melvezo.MessageDirection.ToServer, -480757319, -1792192712);
			Add(typeof(DumpChampionRankReq), Melvezo.MessageDirection.ToServer, -848583069, -107811917);

			////
			//// Connection Operation
			////

			Add(typeof(Echo), Melvezo.MessageDirection.Both, -185864316, 1435477335);
		}
	}

	////
	//// Slot Operation
	////

	[SSE.ToServer]
	public class UploadSlotReq : Melvezo.ChannelRequestBase
	{
		/// <summary>
		/// The slot that Map is stored under.
		/// </summary>
		public int SlotNumber;
		public LodeRunner.Common.UserMap Map;
	}

	[SSE.ToServer]
	public class DownloadSlotReq : Melvezo.ChannelRequestBase
	{
		public int SlotNumber;
		[Melvezo.Reply] public LodeRunner.Common.UserMap Map;
		[Melvezo.Reply] public string DataUrl;
	}

	[SSE.ToServer]
	public class DeleteSlotReq : Melvezo.ChannelRequestBase
	{
		public int SlotNumber;
	}

	[SSE.ToServer]
	public class GetSlotStatesReq : Melvezo.ChannelRequestBase
	{
		/// <summary>
		/// Like FetchDailyMapReq, FetchRandomMapReq, FetchNewsReq and GetRandomMapCountReq, this
		/// request sends no fields of its own, only reply fields.
		/// </summary>
		[Melvezo.Reply] public List<LodeRunner.Common.SlotState> SlotStates;
	}

	////
	//// User Map Operation
	////

	[SSE.ToServer]
	public class FetchDailyMapReq : Melvezo.ChannelRequestBase
	{
		[Melvezo.Reply] public List<LodeRunner.Common.UserMap> UserMaps;
		[Melvezo.Reply] public List<string> UserMapUrls;
	}

	[SSE.ToServer]
	public class FetchRandomMapReq : Melvezo.ChannelRequestBase
	{
		[Melvezo.Reply] public LodeRunner.Common.UserMap UserMap;
		[Melvezo.Reply] public string UserMapUrl;
	}

	[SSE.ToServer]
	public class ReportUserMapPlayReq : Melvezo.ChannelRequestBase
	{
		/// <summary>
		/// The map is identified by a long id, unlike slots, which use an int number.
		/// </summary>
		public long UserMapId;

		public int Value;
		public bool IsCleared;
	}

	////
	//// Champion Rank Operation
	////

	[SSE.ToServer]
	public class FetchChampionRankReq : Melvezo.ChannelRequestBase
	{
		public int StageNumber;
		/// <summary>
		/// Returns a single list for one stage, where FetchChampionRanksReq below returns one list
		/// per int key.
		/// </summary>
		[Melvezo.Reply] public List<LodeRunner.Common.ChampionRank> Ranks;
	}

	[SSE.ToServer]
	public class FetchChampionRanksReq : Melvezo.ChannelRequestBase
	{
		public int MaxStageNumber;
		/// <summary>
		/// The reply is a dictionary keyed by int, with one rank list per key; only MaxStageNumber
		/// is sent.
		/// </summary>
		[Melvezo.Reply] public Dictionary<int, List<LodeRunner.Common.ChampionRank>> Ranks;
	}

	[SSE.ToServer]
	public class ReportChampionPlayReq : Melvezo.ChannelRequestBase
	{
		public int StageNumber;
		public int Score;
		public string CharacterId;
	}

	////
	//// News Operation
	////

	[SSE.ToServer]
	public class FetchNewsReq : Melvezo.ChannelRequestBase
	{
		[Melvezo.Reply] public string NewsText;
	}
	
	////
	//// Game Condition Operation
	////

	[SSE.ToServer]
	public class ReportClientOption : Melvezo.MessageBase
	{
		public bool BGMMute;
		public bool DpadFix;
		public bool InverseEditorCursor;
		public bool UseControlGuide;
		/// <summary>
		/// All five client settings go in one message that has no reply fields.
		/// </summary>
		public LodeRunner.Common.LangCode LangCode;
	}
	
	[SSE.ToServer]
	public class SyncGameProgressReq : Melvezo.ChannelRequestBase
	{
		/// <summary>
		/// This is the only field tagged RequestReply instead of Reply, and it is the request's
		/// only field.
		/// </summary>
		[Melvezo.RequestReply] public LodeRunner.Common.GameProgress Progress;
	}

	////
	//// Operation with Viewer
	////

	[SSE.ToServer]
	public class CommandLineReq : Melvezo.ChannelRequestBase
	{
		public string CommandLine;
		[Melvezo.Reply] public string Result;
	}

	[SSE.ToServer]
	public class DumpDocumentReq : Melvezo.ChannelRequestBase
	{
		/// <summary>
		/// The account is named by a string id and the user by a long id; the document comes back
		/// as a single string.
		/// </summary>
		public string AccountId;
		public long UserId;
		[Melvezo.Reply] public string DumpString;
	}

	[SSE.ToServer]
	public class DumpTableReq : Melvezo.ChannelRequestBase
	{
		public string TableName;
		public string TableKey;
		[Melvezo.Reply] public string DumpString;
	}

	////
	//// Call
	////

	[SSE.ToServer]
	public class ReloadGameOptionsCall : Melvezo.MessageBase
	{}

	[SSE.ToServer]
	public class ResetDailyMapCall : Melvezo.MessageBase
	{}

	[SSE.ToServer]
	public class ResetChampionRankCall : Melvezo.MessageBase
	{
		/// <summary>
		/// It takes the same StageNumber as FetchChampionRankReq, but as a MessageBase it has no
		/// reply.
		/// </summary>
		public int StageNumber;
	}

	[SSE.ToServer]
	public class ResetChampionRanksCall : Melvezo.MessageBase
	{
		/// <summary>
		/// This mirrors FetchChampionRanksReq's MaxStageNumber, again with no reply.
		/// </summary>
		public int MaxStageNumber;
	}

	[SSE.ToServer]
	public class DumpGoodMapRankReq : Melvezo.ChannelRequestBase
	{
		public int Count;
		/// <summary>
		/// Count and SaveToFile are sent, and the dump comes back as a single string.
		/// </summary>
		public bool SaveToFile;
		[Melvezo.Reply] public string DumpString;
	}

	[SSE.ToServer]
	public class GetRandomMapCountReq : Melvezo.ChannelRequestBase
	{
		[Melvezo.Reply] public int Count;
	}

	[SSE.ToServer]
	public class DumpChampionRankReq : Melvezo.ChannelRequestBase
	{
		public int StageNumber;
		/// <summary>
		/// Count is sent alongside StageNumber, and the reply uses the same ChampionRank list type
		/// as FetchChampionRankReq.
		/// </summary>
		public int Count;
		[Melvezo.Reply] public List<LodeRunner.Common.ChampionRank> Ranks;
	}

	////
	//// Connection Operation
	////

	[SSE.BiDir]
	public class Echo : Melvezo.MessageBase
	{
		public string Text;
	}
}
