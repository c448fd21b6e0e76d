/*
 * Wraps Steam leaderboard calls. It submits scores for four mapped level IDs, fetches fixed-size
 * pages or the last page of a board, and submits a value that combines score and time. Page reads
 * turn a zero-based page number into a 1-based starting rank.
 */
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace DeckBuildingGame
{
    public class LeaderBoardManager
    {
        public static int 每页显示数量 = 10;

        // 通关上传
        public static async void UploadLeaderboardScore(int score, string LevelId, int difficulty = -1)
        {
            // Nothing is submitted unless GameManager.Instance.接入Steam is true.
            if (!GameManager.Instance.接入Steam) return;

            string title = "";
            // Only these four level IDs map to a board title; any other ID returns without
            // submitting.
            if (LevelId == "2000") title = "Celestial Trial Season 2";
            else if (LevelId == "2001") title = "Test of Courage";
            else if (LevelId == "2101") title = "Test of Courage (Boss Rush)";
            else if (LevelId == "2100") title = "Celestial Trial (Boss Rush)";
            else return;

            Leaderboard? lb = await SteamUserStats.FindLeaderboardAsync(title);
            if (lb == null) return;
            // The submit task is discarded, so failures are never observed.
            _ = lb.Value.SubmitScoreAsync(score);
        }

        public static async Task<LeaderboardEntry[]> GetLeaderBoardScore(string key, int pageNumber)
        {
            var optionalLB = await SteamUserStats.FindOrCreateLeaderboardAsync(key, LeaderboardSort.Descending, LeaderboardDisplay.Numeric);
            // The starting rank is 1-based: page 2 with 10 per page starts at rank 21. Returns
            // null if the board or its scores come back empty.
            if (optionalLB is { } lb
                && await lb.GetScoresAsync(每页显示数量, 1 + pageNumber * 每页显示数量) is { } entries)
                return entries;
            return null;
        }

        public static async Task<(LeaderboardEntry[] result, int totalPage)> GetLastPage(string key)
        {
            // 获取 LB
            var optionalLB = await SteamUserStats.FindOrCreateLeaderboardAsync(key, LeaderboardSort.Descending, LeaderboardDisplay.Numeric);
            // 获取总条目数
            if (optionalLB is { } lb)
            {
                var totalentry = lb.EntryCount;
                // With 25 entries, lastPage is 24/10 = 2, so 25 - 20 = 5 entries are read from
                // rank 21.
                var lastPage = (totalentry - 1) / 每页显示数量;
                if (await lb.GetScoresAsync(totalentry - lastPage * 每页显示数量, 1 + lastPage * 每页显示数量)
                    is { } entries)
                    return (entries, lastPage);
            }
            return (null, 0);
        }

        public static async Task UpdateLeaderBoardScore(string key, int score, float duration)
        {
            var optionalLB = await SteamUserStats.FindOrCreateLeaderboardAsync(key, LeaderboardSort.Descending, LeaderboardDisplay.Numeric);
            // Score fills the upper digits and 9999 minus the rounded-up duration fills the lower
            // four, so faster runs rank higher among equal scores. Score 5 with duration 12.3
            // gives 50000 + 9986 = 59986.
            if (optionalLB is { } lb)
                await lb.SubmitScoreAsync(score * 10000 + (9999 - Mathf.CeilToInt(duration)));
        }
    }
}
