// Stand-in for the game's match classes (not the real game): teams, match state and data, goals, lobby/stat
// managers, prefab registries and the exit helper, as plain state holders that the host sets up.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public enum TeamType { Blue = 1, Red = 2 }

    public partial class GoalScoredData
    {
        public TeamType ScoringTeam;
        public ulong BallNetworkObjectId;
        public ulong ScoringPlayerClientId;
        public ulong AssistingPlayerClientId;
        public Vector3 Position;
    }

    public static partial class GameEvents
    {
        public static event Action<GoalScoredData> GoalScored;
    }

    public partial class MapInitializer : MonoBehaviour { }

    public partial class MapSO : ScriptableObject
    {
        public partial class MapData { public string SceneName; }

        public MapData Data = new MapData();
    }

    public partial class MatchStateController
    {
        public static MatchStateController Instance;
        public static bool IsInLobby { get; set; }

        public MapInitializer MapInitializer;
        public MapSO ActiveMap;
        public NetworkVariable<int> MatchSecondsRemaining = new NetworkVariable<int>();
        public int BlueTeamScore;
        public int RedTeamScore;
        public bool IsSuddenDeath;
        public bool IsPresentingGoalReplay;
        public bool IsMatchRunning;
        public GoalReplayManager replayManager;
        private float _secondsLeft;

        public static TeamType GetOppositeTeam(TeamType team) => team == TeamType.Blue ? TeamType.Red : team == TeamType.Red ? TeamType.Blue : team;

        public static void LeaveLobby()
        {
            IsInLobby = false;
            SceneManager.LoadScene("MainMenu");
        }

        public void AddScore(TeamType team)
        {
            if (team == TeamType.Blue) BlueTeamScore++;
            else if (team == TeamType.Red) RedTeamScore++;
        }

        private void Awake() { Instance = this; NetworkVariables.MakeOwn(this); }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        // The match clock: counts the remaining seconds down while the match runs; level scores at zero mean sudden death.
        private void Update()
        {
            if (!IsMatchRunning || _secondsLeft <= 0f) return;
            _secondsLeft = Mathf.Max(0f, _secondsLeft - Time.deltaTime);
            MatchSecondsRemaining.Value = Mathf.CeilToInt(_secondsLeft);
            MatchData match = MatchDataManager.Instance != null ? MatchDataManager.Instance.ActiveMatch : null;
            if (match != null) match.elapsedDuration = match.matchDuration - MatchSecondsRemaining.Value;
            if (_secondsLeft <= 0f && BlueTeamScore == RedTeamScore) IsSuddenDeath = true;
        }
    }

    public partial class MatchData
    {
        public partial class Player
        {
            public ulong userId;
            public int numGoals;
            public int numAssists;
            public int numSaves;
            public int numDisrupts;
        }

        public string mapId;
        public int gameMode;
        public int matchDuration;
        public int elapsedDuration;
        public bool isComplete;
        public Player[] players = new Player[0];
    }

    public partial class MatchDataManager
    {
        public static MatchDataManager Instance;
        public MatchData ActiveMatch;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public partial class PlayerMatchStatsManager
    {
        public struct StatProfile
        {
            public ulong playerId;
            public int goals;
            public int assists;
            public int saves;
            public int disrupts;
        }

        public static PlayerMatchStatsManager Instance;
        public NetworkList<StatProfile> PlayerStats = new NetworkList<StatProfile>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public partial class LobbyPlayerDataManager
    {
        public struct Player
        {
            public ulong clientId;
            public ulong userId;
            public string DisplayName;
        }

        public static LobbyPlayerDataManager Instance;
        public List<Player> Players = new List<Player>();

        public bool TryGetPlayerFromClientId(ulong clientId, ref Player player)
        {
            foreach (Player candidate in Players)
            {
                if (candidate.clientId != clientId) continue;
                player = candidate;
                return true;
            }
            return false;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public partial class TeamColourDataSO : ScriptableObject
    {
        public Color blueColour;
        public Color redColour;

        public Color GetTeamColour(TeamType team) => team == TeamType.Red ? redColour : blueColour;
    }

    public partial class TriggerEventDispatcher : MonoBehaviour { }

    public partial class Goal
    {
        public TeamType OwnerTeam;
        public TeamColourDataSO colourData;
        public GoalEffectObject effect;
        public Renderer net;
        public Renderer flag;
        public TriggerEventDispatcher triggerEventDispatcher;
    }

    public partial class NetworkPrefabSpawner
    {
        public static NetworkPrefabSpawner Instance;
        public DungBall dungBallPrefab;
        public SpectatorActor spectatorPrefab;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public partial class BeetleClassesSO
    {
        public static BeetleClassesSO Data;
        public Il2CppReferenceArray<BeetleActor> BeetleClasses = new Il2CppReferenceArray<BeetleActor>(0);

        public BeetleClassesSO() { Data = this; }

        // The index of the class prefab whose class data the beetle shares; -1 when none does.
        public int GetClassIndex(BeetleActor beetle)
        {
            if (beetle == null || BeetleClasses == null) return -1;
            for (int i = 0; i < BeetleClasses.Length; i++)
            {
                BeetleActor prefab = BeetleClasses[i];
                if (prefab != null && (ReferenceEquals(prefab, beetle) || (prefab.ClassData != null && ReferenceEquals(prefab.ClassData, beetle.ClassData)))) return i;
            }
            return -1;
        }
    }

    public partial class ExitMatchHelper { }

    public static partial class SavedSettings
    {
        public static bool TranslucentBalls { get; set; }
    }
}
