// The host's part of a hosted round, as the game has it when the ship has landed: Netcode started as
// host (or as a client that joined it), the round's managers, a ship on a floor, and the local player
// controlled outside the ship.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos.Example
{
    /// <summary>
    /// The objects of one landed round, filled in by Build; each property is set once there, and
    /// Ship reads through Round, so it is only valid after Build has set elevatorTransform.
    /// </summary>
    public sealed class Lobby
    {
        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }
        public RoundManager Rounds { get; private set; }
        public HUDManager Hud { get; private set; }
        public PlayerControllerB Player { get; private set; }
        public Transform Ship => Round.elevatorTransform;

        /// <summary>
        /// Starts Netcode as host and builds a roster of one player, so Build's lookup of the local
        /// player by network.LocalClientId only works when the host's id is 0.
        /// </summary>
        public static Lobby Host()
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartHost();
            return Build(network, 1);
        }

        /// <summary>A client that joined the host as <paramref name="clientId"/>: the host's player is slot 0,
        /// the local one slot <paramref name="clientId"/>; both replicated under the host's ids 1000 + slot.</summary>
        public static Lobby Join(ulong clientId)
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartClient(clientId);
            // The roster holds slots 0 through clientId, so the joined player is always the last
            // one: for clientId 2 there are three players and the local one is roster[2].
            return Build(network, (int)clientId + 1);
        }

        /// <summary>
        /// Spaces players 2 m apart on x and 10 m out on z, which is beyond the ship bounds' far
        /// edge at z 4. The camera sits 1.6 m up because sight checks aim at gameplayCamera and
        /// GrabItem hangs held items from it.
        /// </summary>
        static PlayerControllerB MakePlayer(NetworkManager network, int slot)
        {
            var player = new GameObject("Player" + slot);
            player.transform.position = new Vector3(slot * 2, 0, 10);
            var camera = new GameObject("PlayerCamera");
            camera.transform.SetParent(player.transform, false);
            camera.transform.localPosition = new Vector3(0, 1.6f, 0);
            var controller = player.AddComponent<PlayerControllerB>();
            controller.gameplayCamera = camera.AddComponent<Camera>();
            controller.isPlayerControlled = true;
            // The slot doubles as the client id, and HitEnemyOnLocalClient sends playerClientId,
            // which HitEnemyClientRpc uses as an index into allPlayerScripts, so slot and roster
            // index must stay equal.
            controller.playerClientId = controller.actualClientId = (ulong)slot;
            var net = player.AddComponent<NetworkObject>();
            if (network.IsServer) net.SpawnWithOwnership((ulong)slot);
            else net.SpawnAsReplica(1000 + (ulong)slot, (ulong)slot);
            return controller;
        }

        static Lobby Build(NetworkManager network, int players)
        {
            var lobby = new Lobby { Network = network };

            // Ground box centred at y -0.1 with height 0.2, so its top is at y 0. It is on the
            // Room layer so the drop raycast under collidersAndRoomMaskAndDefault finds it.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Room") };
            ground.transform.position = new Vector3(0, -0.1f, 0);
            ground.AddComponent<BoxCollider>().size = new Vector3(400, 0.2f, 400);

            var ship = new GameObject("HangarShip");
            // The trigger spans x -3 to 3, y 0 to 3 and z -4 to 4 around the ship.
            // DiscardHeldObject tests the landing point against these bounds to choose between the
            // ship and the props container.
            var bounds = new GameObject("ShipBounds") { layer = LayerMask.NameToLayer("Triggers") };
            bounds.transform.SetParent(ship.transform, false);
            var box = bounds.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0, 1.5f, 0);
            box.size = new Vector3(6, 3, 8);
            var middle = new GameObject("MiddleOfShip").transform;
            middle.SetParent(ship.transform, false);
            middle.localPosition = new Vector3(0, 0, -1.5f);

            var roster = new PlayerControllerB[players];
            for (int slot = 0; slot < players; slot++) roster[slot] = MakePlayer(network, slot);
            // LocalClientId must be below the player count or this index throws.
            lobby.Player = roster[(int)network.LocalClientId];

            // Each manager takes its static Instance in Awake only when none is set yet, so an
            // earlier live Lobby keeps its own managers.
            var systems = new GameObject("Systems");
            lobby.Round = systems.AddComponent<StartOfRound>();
            lobby.Round.allPlayerScripts = roster;
            lobby.Round.localPlayerController = lobby.Player;
            lobby.Round.shipBounds = box;
            lobby.Round.elevatorTransform = ship.transform;
            lobby.Round.middleOfShipNode = middle;
            // Items dropped outside the ship bounds are reparented here.
            lobby.Round.propsContainer = new GameObject("PropsContainer").transform;
            lobby.Round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
            lobby.Round.shipHasLanded = true;
            lobby.Round.inShipPhase = false;
            lobby.Rounds = systems.AddComponent<RoundManager>();
            lobby.Hud = systems.AddComponent<HUDManager>();
            systems.AddComponent<GameNetworkManager>().localPlayerController = lobby.Player;
            return lobby;
        }
    }
}
