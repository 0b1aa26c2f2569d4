/*
 * Supplies the game's side: CreateAssets builds beetle, ball, spectator and attachment prefabs and
 * a persistent GameServices object with networking, spawner and cosmetics catalogue. BuildScene
 * fills each loaded scene, giving MainMenu only a camera and each map a floor, two goals, a pause
 * menu, match managers and a HUD. StartMatch, run in a map scene, sets the match data, spawns two
 * beetles and a ball and hands them to a MatchDriver, which scripts the match frame by frame until
 * it returns to the main menu. The team colours and default goal effect made in CreateAssets are
 * reused by every beetle prefab and goal, so CreateAssets must run before BuildScene and
 * StartMatch.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHighlightPlus;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    // The game's part: its assets at start, plain content for each scene it loads, and a match that
    // plays out over the frames after the `match` command.
    public sealed class GamePart
    {
        /// <summary>
        /// The build scene order handed to the engine in GameHost.Start; "MainMenu" is also the
        /// scene loaded at start and after a match.
        /// </summary>
        public static readonly string[] Scenes = { "MainMenu", "Map_Test", "Map_Arena" };
        /// <summary>
        /// Set by CreateAssets and reused by every beetle prefab and goal built afterwards.
        /// </summary>
        private TeamColourDataSO _teamColours;
        private GoalEffectDataSO _defaultGoalEffect;

        public void CreateAssets()
        {
            // The colours must exist before the beetle prefabs below, which copy them into their
            // outline profiles.
            _teamColours = new TeamColourDataSO { blueColour = new Color(0.2f, 0.4f, 1f, 1f), redColour = new Color(1f, 0.3f, 0.2f, 1f) };
            _defaultGoalEffect = new GoalEffectDataSO { Id = "goal_default", DisplayName = "Default" };
            var classes = new BeetleClassesSO();
            // StartMatch instantiates entries 0 and 1 of BeetleClassesSO.Data.BeetleClasses for
            // the blue and red player, so this order makes blue a stag and red a cyborg.
            classes.BeetleClasses = new Il2CppReferenceArray<BeetleActor>(new[]
            {
                CreateBeetlePrefab("StagBeetle", BeetleType.Stag),
                CreateBeetlePrefab("CyborgBeetle", BeetleType.Cyborg),
            });

            GameObject ball = EngineHost.CreateAsset("DungBall");
            ball.AddComponent<NetworkObject>();
            DungBall dungBall = ball.AddComponent<DungBall>();
            // MaxSize 10 caps the size MatchDriver gives the ball as it rolls.
            dungBall.Data = new DungBallDataSO { MaxSize = 10, ScoreableSize = 5 };
            dungBall.ModelRoot = Child(ball, "Model");
            // Screen reports the ball as hidden when this renderer is disabled.
            dungBall.MeshRenderer = dungBall.ModelRoot.AddComponent<MeshRenderer>();
            DungBallAttachmentsController attachments = ball.AddComponent<DungBallAttachmentsController>();
            // Each attachment type gets its own visual asset with a MeshRenderer.
            attachments.attachmentsDictionary[DungBallAttachmentsController.AttachmentType.Spiky] = new DungBallAttachmentSO { attachmentVisualPrefab = VisualAsset("DungBall_SpikyVisual") };
            attachments.attachmentsDictionary[DungBallAttachmentsController.AttachmentType.Thruster] = new DungBallAttachmentSO_Thruster { attachmentVisualPrefab = VisualAsset("CyborgBeetle_BallThrusterVisual") };

            GameObject spectator = EngineHost.CreateAsset("Spectator");
            spectator.AddComponent<NetworkObject>();
            spectator.AddComponent<Rigidbody>();
            SpectatorActor spectatorActor = spectator.AddComponent<SpectatorActor>();
            // RB points at the Rigidbody added just above.
            spectatorActor.RB = spectator.GetComponent<Rigidbody>();

            var services = new GameObject("GameServices");
            // Kept across scene loads, so the services made once in CreateAssets stay available in
            // the menu and every map.
            Object.DontDestroyOnLoad(services);
            NetworkManager.Singleton = services.AddComponent<NetworkManager>();
            services.AddComponent<NetworkEffectSpawner>();
            NetworkPrefabSpawner spawner = services.AddComponent<NetworkPrefabSpawner>();
            // StartMatch instantiates the ball from NetworkPrefabSpawner.Instance.dungBallPrefab,
            // which is this prefab.
            spawner.dungBallPrefab = dungBall;
            spawner.spectatorPrefab = spectatorActor;

            CosmeticsManager cosmetics = services.AddComponent<CosmeticsManager>();
            var skins = new CosmeticCategorySO { Type = CosmeticType.Skin };
            skins.Cosmetics.Add(new BeetleSkinDataSO { Id = "skin_stag_gold", DisplayName = "Golden Stag", BeetleType = BeetleType.Stag });
            skins.Cosmetics.Add(new BeetleSkinDataSO { Id = "skin_cyborg_chrome", DisplayName = "Chrome Cyborg", BeetleType = BeetleType.Cyborg });
            // Hats allow up to three equipped at once; the other categories keep the default
            // limit.
            var hats = new CosmeticCategorySO { Type = CosmeticType.Hat, MaxEquipped = 3 };
            hats.Cosmetics.Add(new CosmeticDataSO { Id = "hat_top", DisplayName = "Top Hat" });
            hats.Cosmetics.Add(new CosmeticDataSO { Id = "hat_crown", DisplayName = "Crown" });
            var trails = new CosmeticCategorySO { Type = CosmeticType.WingTrail };
            trails.Cosmetics.Add(new CosmeticDataSO { Id = "trail_sparks", DisplayName = "Spark Trail" });
            var goalEffects = new CosmeticCategorySO { Type = CosmeticType.GoalEffect };
            goalEffects.Cosmetics.Add(new GoalEffectDataSO { Id = "goal_fireworks", DisplayName = "Fireworks" });
            // Categories are keyed by their type, matching the Type set on each one.
            cosmetics.CosmeticCategories[CosmeticType.Skin] = skins;
            cosmetics.CosmeticCategories[CosmeticType.Hat] = hats;
            cosmetics.CosmeticCategories[CosmeticType.WingTrail] = trails;
            cosmetics.CosmeticCategories[CosmeticType.GoalEffect] = goalEffects;
        }

        /// <summary>
        /// Reads _teamColours, so it must run after those colours are set in CreateAssets.
        /// </summary>
        private BeetleActor CreateBeetlePrefab(string name, BeetleType type)
        {
            GameObject beetle = EngineHost.CreateAsset(name);
            beetle.AddComponent<NetworkObject>();
            BeetleActor actor = beetle.AddComponent<BeetleActor>();
            actor.ClassData = new BeetleClassDataSO { BeetleType = type };
            Child(beetle, "Model").AddComponent<MeshRenderer>();
            // The parts that wear cosmetics and show the team outline.
            BeetleEffectsController effects = beetle.AddComponent<BeetleEffectsController>();
            effects.colourData = _teamColours;
            effects.highlightProfileBlueSpectating = new HighlightProfile { outlineColor = _teamColours.blueColour };
            effects.highlightProfileRedSpectating = new HighlightProfile { outlineColor = _teamColours.redColour };
            // The outline lives on its own child and starts disabled, so Screen reports no outline
            // until the game turns it on and highlights it.
            effects._highlightEffect = Child(beetle, "Outline").AddComponent<HighlightEffect>();
            effects._highlightEffect.enabled = false;
            actor.EffectsController = effects;
            actor.skinController = beetle.AddComponent<BeetleSkinController>();
            actor.EquippedGoalEffectController = beetle.AddComponent<EquippedGoalEffectController>();
            // The wing-trail controller shares the beetle's effects controller.
            beetle.AddComponent<NetworkedBeetleWingTrailsController>().effectsController = effects;
            // The hat controller sits on a "Hats" child, which is why Screen finds it with
            // GetComponentInChildren.
            Child(beetle, "Hats").AddComponent<BeetleHatController>();
            return actor;
        }

        private static GameObject VisualAsset(string name)
        {
            GameObject visual = EngineHost.CreateAsset(name);
            visual.AddComponent<MeshRenderer>();
            return visual;
        }

        /// <summary>
        /// worldPositionStays is false, so localPosition is relative to the parent; the default
        /// places the child at the parent's origin.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Every scene gets a camera; MainMenu stops there, map scenes also get the map, goals,
        /// pause menu, match managers and HUD.
        /// </summary>
        public void BuildScene(Scene scene)
        {
            var cameraRoot = new GameObject("PlayerCamera");
            GameObject cameraObject = Child(cameraRoot, "Main Camera", new Vector3(0f, 8f, -18f));
            // The MainCamera tag lets Camera.main find this camera, which Screen reports.
            cameraObject.tag = "MainCamera";
            Camera camera = cameraObject.AddComponent<Camera>();
            if (scene.name == "MainMenu") return;

            cameraRoot.AddComponent<PlayerCamera>().Cam = camera;
            var map = new GameObject("Map");
            map.AddComponent<MapInitializer>();
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.SetParent(map.transform, false);
            // A 40 by 60 slab centred at y -0.5 and 1 high, so its top is at y 0 and the goals at
            // z ±25 lie inside its ±30 length.
            floor.transform.localScale = new Vector3(40f, 1f, 60f);
            floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            CreateGoal(map, TeamType.Blue, new Vector3(0f, 0f, -25f));
            CreateGoal(map, TeamType.Red, new Vector3(0f, 0f, 25f));
            Child(map, "GoalArch", new Vector3(0f, 4f, 27f)).AddComponent<MeshRenderer>();

            var pause = new GameObject("PauseMenu");
            pause.AddComponent<PauseMenu>().panelRoot = Child(pause, "Panel");
            // The pause panel starts inactive, so the menu begins closed.
            pause.GetComponent<PauseMenu>().panelRoot.SetActive(false);
            pause.AddComponent<ExitMatchHelper>();

            var match = new GameObject("MatchState");
            match.AddComponent<MatchStateController>();
            match.AddComponent<MatchDataManager>();
            match.AddComponent<PlayerMatchStatsManager>();
            match.AddComponent<LobbyPlayerDataManager>();

            var hud = new GameObject("PlayerHUD");
            PlayerHUD playerHud = hud.AddComponent<PlayerHUD>();
            playerHud.blueScoreText = Child(hud, "BlueScore").AddComponent<Text>();
            playerHud.redScoreText = Child(hud, "RedScore").AddComponent<Text>();
            playerHud.timerText = Child(hud, "Timer").AddComponent<Text>();
            new GameObject("Nametags").AddComponent<PlayerNametagsController>().cam = camera;
        }

        /// <summary>
        /// Names the goal from the team (e.g. "BlueGoal") and gives it a team-coloured net, a goal
        /// effect with the shared default, and an 8 by 4 by 2 trigger box.
        /// </summary>
        private void CreateGoal(GameObject map, TeamType team, Vector3 position)
        {
            GameObject goalObject = Child(map, team + "Goal", position);
            Goal goal = goalObject.AddComponent<Goal>();
            goal.OwnerTeam = team;
            goal.colourData = _teamColours;
            goal.net = goalObject.AddComponent<MeshRenderer>();
            // Each goal gets its own new Material, so changing one net's colour leaves the other
            // net unchanged.
            goal.net.sharedMaterial = new Material(Shader.Find("Net")) { name = "Net", color = _teamColours.GetTeamColour(team) };
            goal.effect = Child(goalObject, "GoalEffect").AddComponent<GoalEffectObject>();
            goal.effect.defaultEffect = _defaultGoalEffect;
            goal.triggerEventDispatcher = goalObject.AddComponent<TriggerEventDispatcher>();
            BoxCollider trigger = goalObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(8f, 4f, 2f);
        }

        // Spawns two players and a ball as network objects and runs InitializeMatch; the match then
        // plays out in MatchDriver.Update.
        public void StartMatch(float seconds)
        {
            // Relies on the MatchStateController, MapInitializer and manager singletons that
            // BuildScene puts in map scenes.
            MatchStateController controller = MatchStateController.Instance;
            controller.MapInitializer = Object.FindObjectOfType<MapInitializer>();
            controller.ActiveMap = new MapSO();
            controller.ActiveMap.Data.SceneName = SceneManager.GetActiveScene().name;
            // The duration is rounded up to whole seconds: 12.5 s becomes 13.
            MatchDataManager.Instance.ActiveMatch = new MatchData { mapId = controller.ActiveMap.Data.SceneName, matchDuration = Mathf.CeilToInt(seconds) };
            // Cleared so a second match does not keep the previous match's players.
            LobbyPlayerDataManager.Instance.Players.Clear();

            var driver = new GameObject("Match").AddComponent<MatchDriver>();
            driver.Duration = seconds;
            Il2CppReferenceArray<BeetleActor> classes = BeetleClassesSO.Data.BeetleClasses;
            for (int i = 0; i < 2; i++)
            {
                // Blue starts at x -5 and red at x 5, both on the floor.
                BeetleActor beetle = Object.Instantiate(classes[i], new Vector3(i == 0 ? -5f : 5f, 0f, 0f), Quaternion.identity);
                beetle.Team = i == 0 ? TeamType.Blue : TeamType.Red;
                beetle.PlayerId = (ulong)i;
                LobbyPlayerDataManager.Instance.Players.Add(new LobbyPlayerDataManager.Player { clientId = (ulong)i, userId = 1000UL + (ulong)i, DisplayName = "Player" + (i + 1) });
                NetworkObject network = beetle.GetComponent<NetworkObject>();
                // Player 0 is spawned with default ownership, player 1 with ownership given to
                // client 1.
                if (i == 0) network.Spawn(); else network.SpawnWithOwnership((ulong)i);
                driver.Beetles.Add(beetle);
            }
            // The player camera follows the blue beetle, the one that carries the ball.
            PlayerCamera.Instance.TrackingTarget = driver.Beetles[0].transform;
            driver.Ball = Object.Instantiate(NetworkPrefabSpawner.Instance.dungBallPrefab, new Vector3(0f, 0.5f, 0f), Quaternion.identity);
            driver.Ball.GetComponent<NetworkObject>().Spawn();
            // Called after the players, ball and match data are in place.
            controller.InitializeMatch();
        }
    }

    // The match as the game plays it: players circle, the ball rolls toward the red goal, blue scores
    // halfway, the match completes at its end and the game returns to the main menu 3 s later.
    public sealed class MatchDriver : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the blue beetle, which carries the ball; index 1 is red.
        /// </summary>
        public readonly List<BeetleActor> Beetles = new();
        public DungBall Ball;
        public float Duration;
        /// <summary>
        /// Sum of frame times since the driver was created; every phase below is timed against it.
        /// </summary>
        private float _elapsed;
        private bool _scored;
        private bool _completed;

        private void Update()
        {
            _elapsed += Time.deltaTime;
            for (int i = 0; i < Beetles.Count; i++)
            {
                if (Beetles[i] == null) continue;
                // The π offset puts the two beetles opposite each other on a circle of radius 5:
                // at _elapsed 0 beetle 0 is at (5, 0, 0) and beetle 1 at (-5, 0, 0).
                float angle = _elapsed + i * Mathf.PI;
                Beetles[i].transform.position = new Vector3(Mathf.Cos(angle) * 5f, 0f, Mathf.Sin(angle) * 5f);
                Beetles[i].transform.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            }
            // The goal comes at half the duration: a 20 s match scores at 10 s.
            float half = Duration * 0.5f;
            // The blue player holds the ball until the goal; it grows as it rolls and is gold (size 5) before it.
            if (Ball != null && !_scored)
            {
                // The ball moves from the centre to z 25, the red goal, over the first half; Lerp
                // clamps, so it stays at 25 if a frame overshoots.
                Ball.transform.position = new Vector3(0f, 0.5f, Mathf.Lerp(0f, 25f, _elapsed / half));
                // Size is the truncated fraction of the first half times 8, capped at MaxSize:
                // with half 10 s, at 6.25 s it is 5 and at 10 s it reaches 8.
                Ball._currentSize.Value = Mathf.Min(Ball.Data.MaxSize, (int)(_elapsed / half * 8f));
                Ball.BallHandlerNetworkObjId.Value = Beetles[0].GetComponent<NetworkObject>().NetworkObjectId;
                Beetles[0].HasBall = true;
            }
            // Runs once: the event carries the ball's position at the goal, then the ball goes
            // back to the centre with size 0 and no handler.
            if (!_scored && _elapsed >= half)
            {
                _scored = true;
                GameEvents.InvokeGoalScored(new GoalScoredData { ScoringTeam = TeamType.Blue, BallNetworkObjectId = Ball.GetComponent<NetworkObject>().NetworkObjectId, Position = Ball.transform.position });
                Ball.transform.position = new Vector3(0f, 0.5f, 0f);
                Ball._currentSize.Value = 0;
                Ball.BallHandlerNetworkObjId.Value = 0UL;
                Beetles[0].HasBall = false;
            }
            // CompleteMatch is called once, when the full duration has passed.
            if (!_completed && _elapsed >= Duration)
            {
                _completed = true;
                MatchDataManager.Instance.CompleteMatch();
            }
            if (_completed && _elapsed >= Duration + 3f)
            {
                // Disabling the driver stops Update, so the main menu load is requested only once.
                enabled = false;
                SceneManager.LoadScene("MainMenu");
            }
        }
    }
}
