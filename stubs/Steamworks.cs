// Stand-in for Steam (Steamworks): the Workshop (UGC) queries the mod makes. Published items are
// served from <game folder>/workshop/<id>.txt (first line the title, then one child's workshop id
// a line); a query for an item with no file fails. With no workshop/ folder Steam is offline and
// no query is ever answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }
    }

    public struct UGCQueryHandle_t
    {
        public ulong m_UGCQueryHandle;
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFileNotFound = 9
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity = 0,
        k_EWorkshopFileTypeCollection = 2
    }

    public struct SteamUGCDetails_t
    {
        public EWorkshopFileType m_eFileType;
        public string m_rgchTitle;
        public string m_rgchDescription;
        public uint m_unNumChildren;
    }

    /// <summary>Receives the answer to one call; Set replaces the call it waits for.</summary>
    public class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate Func;
        private ulong Call;

        public CallResult(APIDispatchDelegate func)
        {
            Func = func;
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            SteamAPI.Waiting.Remove(Call);
            Call = hAPICall.m_SteamAPICall;
            // Answers are always dispatched with bIOFailure false in this stub, while Steam passes
            // true when a call fails in transit.
            SteamAPI.Waiting[Call] = answer => Func((T)answer, false);
        }
    }

    public static class SteamAPI
    {
        internal static readonly Dictionary<ulong, Action<object>> Waiting = new();
        internal static readonly Dictionary<ulong, object> Answers = new();

        /// <summary>Hands each answered call to the CallResult set for it; the game calls this every frame.</summary>
        public static void RunCallbacks()
        {
            foreach (ulong call in Answers.Keys.Where(Waiting.ContainsKey).ToList())
            {
                Action<object> callback = Waiting[call];
                object answer = Answers[call];
                Waiting.Remove(call);
                Answers.Remove(call);
                callback(answer);
            }
        }
    }

    public static class SteamUGC
    {
        private class Query
        {
            public PublishedFileId_t[] Ids;
            public bool ReturnChildren;
        }

        private static readonly Dictionary<ulong, Query> Queries = new();
        private static ulong LastHandle;

        private static string WorkshopPath => Path.Combine(UnityEngine.Application.streamingAssetsPath, "workshop");

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
        {
            Queries[++LastHandle] = new Query { Ids = pvecPublishedFileID.Take((int)unNumPublishedFileIDs).ToArray() };
            return new UGCQueryHandle_t { m_UGCQueryHandle = LastHandle };
        }

        public static bool SetReturnChildren(UGCQueryHandle_t handle, bool bReturnChildren)
        {
            if (!Queries.TryGetValue(handle.m_UGCQueryHandle, out Query query)) return false;
            query.ReturnChildren = bReturnChildren;
            return true;
        }

        /// <summary>Previews are not served; the option is only taken.</summary>
        public static bool SetReturnAdditionalPreviews(UGCQueryHandle_t handle, bool bReturnAdditionalPreviews) => Queries.ContainsKey(handle.m_UGCQueryHandle);

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            var call = new SteamAPICall_t { m_SteamAPICall = ++LastHandle };
            if (Directory.Exists(WorkshopPath) && Queries.TryGetValue(handle.m_UGCQueryHandle, out Query query))
            {
                bool found = query.Ids.All(x => File.Exists(ItemPath(x)));
                // The stub fails the whole query when any listed item has no file, while Steam
                // completes the query and reports a result for each item in its details.
                SteamAPI.Answers[call.m_SteamAPICall] = new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = found ? EResult.k_EResultOK : EResult.k_EResultFileNotFound };
            }
            return call;
        }

        /// <summary>Frees the query; its results can't be read after this.</summary>
        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => Queries.Remove(handle.m_UGCQueryHandle);

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = new SteamUGCDetails_t { m_rgchTitle = "", m_rgchDescription = "" };
            string[] lines = ReadItem(handle, index, out Query query);
            // A known handle with an index past its items, or an item without a file, returns true
            // here with empty details, while Steam returns false for an index out of range.
            if (lines == null) return query != null;

            pDetails.m_rgchTitle = lines.FirstOrDefault() ?? "";
            pDetails.m_eFileType = lines.Length > 1 ? EWorkshopFileType.k_EWorkshopFileTypeCollection : EWorkshopFileType.k_EWorkshopFileTypeCommunity;
            pDetails.m_unNumChildren = query.ReturnChildren ? (uint)Children(lines).Length : 0;
            return true;
        }

        public static bool GetQueryUGCChildren(UGCQueryHandle_t handle, uint index, PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            string[] lines = ReadItem(handle, index, out Query query);
            if (lines == null || !query.ReturnChildren) return false;

            PublishedFileId_t[] children = Children(lines);
            for (int i = 0; i < Math.Min(children.Length, Math.Min(cMaxEntries, pvecPublishedFileID.Length)); i++)
                pvecPublishedFileID[i] = children[i];
            return true;
        }

        private static string[] ReadItem(UGCQueryHandle_t handle, uint index, out Query query)
        {
            if (!Queries.TryGetValue(handle.m_UGCQueryHandle, out query) || index >= query.Ids.Length) return null;
            string path = ItemPath(query.Ids[index]);
            return File.Exists(path) ? File.ReadAllLines(path) : null;
        }

        private static string ItemPath(PublishedFileId_t id) => Path.Combine(WorkshopPath, id.m_PublishedFileId + ".txt");

        private static PublishedFileId_t[] Children(string[] lines) =>
            lines.Skip(1).Where(x => ulong.TryParse(x.Trim(), out _)).Select(x => new PublishedFileId_t(ulong.Parse(x.Trim()))).ToArray();
    }
}
