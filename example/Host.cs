// The host's part: does what BepInEx and the game do to load the plug-in and play a level, and no
// more. The example and the tests share it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>
    /// Alice is actor 1 and Bob is actor 2. Start makes Alice the local player, and the name lookup
    /// below gives Alice for any name that is not Bob's.
    /// </summary>
    public static readonly Photon.Realtime.Player Alice = new Photon.Realtime.Player("Alice", 1), Bob = new Photon.Realtime.Player("Bob", 2);

    // Sets the BepInEx root, prints the log, loads the plug-in and joins a room as master client.
    public static void Start(string bepInExRoot)
    {
        // This must come before LoadPlugins. Each plug-in's constructor builds its config path
        // under this root and reads that file straight away, so a root set later would not reach
        // plug-ins that already exist.
        Paths.BepInExRootPath = bepInExRoot;
        // The listener is added before the plug-ins load so that their start-up lines are printed
        // too. The listener list is static, so calling Start twice prints every line twice.
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());
        // Each plug-in object is kept with DontDestroyOnLoad, so it outlives the scene load in
        // LoadLevel.
        Chainloader.LoadPlugins(typeof(PrivoNex.Plugin).Assembly);
        PhotonNetwork.CurrentRoom = new Room("run");
        PhotonNetwork.LocalPlayer = Alice;
        PhotonNetwork.IsMasterClient = true;
    }

    // A floor, the truck, three extraction points (one locked), the two players and two carts; then
    // the level's first frame.
    public static void LoadLevel()
    {
        SceneManager.LoadScene("Level");
        // A centre at y -0.5 with height 1 puts the top face at y = 0, the height every other
        // object stands on. A size of 200 by 200 spans -100 to 100 on x and z, well past the
        // farthest point placed here (z = 45).
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), "Default");
        New<RunManager>("Run Manager", Vector3.zero).levelCurrent = new Level { name = "Level" };
        New<GameDirector>("Game Director", Vector3.zero).currentState = GameDirector.gameState.Main;
        LevelGenerator generator = New<LevelGenerator>("Level Generator", Vector3.zero);
        generator.gameObject.AddComponent<NavMeshSurface>().navMeshData = new NavMeshData();
        // The generator object carries a nav mesh surface with empty data and reports the level as
        // generated.
        generator.Generated = true;

        New<TruckSafetySpawnPoint>("Truck", new Vector3(0f, 0f, -20f));
        RoundDirector round = New<RoundDirector>("Round Director", Vector3.zero);
        // Points enter extractionPointList in this order, so index 0 is A at (15, 10), index 1 is
        // B, and index 2 is the locked C at (0, 45).
        foreach (var (name, x, z, locked) in new[] { ("Extraction A", 15f, 10f, false), ("Extraction B", -20f, 30f, false), ("Extraction C", 0f, 45f, true) })
        {
            ExtractionPoint point = New<ExtractionPoint>(name, new Vector3(x, 0f, z));
            point.isLocked = locked;
            round.extractionPointList.Add(point.gameObject);
        }

        // Both players start 2 m in front of the truck at z = -18, 4 m apart on x.
        Avatar(Alice, new Vector3(2f, 0f, -18f));
        Avatar(Bob, new Vector3(-2f, 0f, -18f));
        Cart("Cart", new Vector3(0f, 0f, -10f), false);
        Cart("Small Cart", new Vector3(4f, 0f, -14f), true);

        TruckScreenText screen = New<TruckScreenText>("Truck Screen", new Vector3(0f, 2f, -22f));
        // The page is set before typing starts because InitializeTextTyping restarts from the
        // first letter. At two letters per Update, this 73-letter page takes 37 frames before it
        // is printed whole.
        screen.page = "Executive takeover: find the extraction points before the clock runs out.";
        screen.InitializeTextTyping();
        Simulation.Run(Time.fixedDeltaTime);
    }

    /// <summary>
    /// Any name other than Bob's gives Alice's avatar. Before LoadLevel no avatar exists, so this
    /// returns null and Say and Walk then throw.
    /// </summary>
    public static PlayerAvatar Avatar(string nickName) =>
        SemiFunc.PlayerAvatarGetFromPhotonPlayer(nickName == Bob.NickName ? Bob : Alice);

    /// <summary>
    /// The chat goes out with the avatar's PhotonView owner as the sender, so code watching
    /// ChatMessageSendRPC sees Alice or Bob as the speaker.
    /// </summary>
    public static void Say(string nickName, string text) => Avatar(nickName).ChatMessageSend(text);

    /// <summary>
    /// Moves the avatar at once to ground height, with no physics in between.
    /// </summary>
    public static void Walk(string nickName, float x, float z) => Avatar(nickName).transform.position = new Vector3(x, 0f, z);

    public static T New<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    public static BoxCollider Box(string name, Vector3 center, Vector3 size, string layer)
    {
        BoxCollider box = New<BoxCollider>(name, center);
        box.size = size;
        box.gameObject.layer = LayerMask.NameToLayer(layer);
        return box;
    }

    static void Avatar(Photon.Realtime.Player owner, Vector3 position)
    {
        // The PhotonView owner set below is what the name lookup matches on, so every avatar needs
        // one. The capsule runs from 0 to 1.8 m: the centre at 0.9 minus half the height (0.9)
        // puts the feet on the floor.
        PlayerAvatar avatar = New<PlayerAvatar>(owner.NickName, position);
        avatar.playerName = owner.NickName;
        avatar.gameObject.layer = LayerMask.NameToLayer("Player");
        avatar.gameObject.AddComponent<PhotonView>().Owner = owner;
        CapsuleCollider body = avatar.gameObject.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.4f;
        body.height = 1.8f;
    }

    public static void Cart(string name, Vector3 position, bool small)
    {
        // The Rigidbody is made first because PhysGrabObject's Awake looks it up, and
        // PhysGrabCart's Start in turn looks up the PhysGrabObject.
        Rigidbody rb = New<Rigidbody>(name, position);
        GameObject go = rb.gameObject;
        go.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
        rb.mass = 30f;
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.6f, 0f);
        body.size = small ? new Vector3(0.8f, 0.6f, 1.0f) : new Vector3(1.2f, 0.8f, 2.0f);
        CapsuleCollider wheels = go.AddComponent<CapsuleCollider>();
        wheels.center = new Vector3(0f, 0.2f, 0f);
        wheels.radius = 0.2f;
        wheels.height = body.size.z;
        // Direction 2 lays the wheel capsule along z, as long as the body: 2 m for the big cart
        // and 1 m for the small one.
        wheels.direction = 2;
        go.AddComponent<PhysGrabObject>();
        PhysGrabCart cart = go.AddComponent<PhysGrabCart>();
        cart.isSmallCart = small;
        // The In Cart marker is a child placed at the body's centre, 0.6 m up, so it moves with
        // the cart.
        cart.inCart = new GameObject("In Cart").transform;
        cart.inCart.SetParent(go.transform, false);
        cart.inCart.localPosition = body.center;
        cart.capsuleColliders.Add(wheels);
        cart.cartInside.Add(body);
    }

    // The console log listener BepInEx adds: `[Level:Source] text`.
    class ConsoleListener : ILogListener
    {
        /// <summary>
        /// Prints LogEventArgs.ToString, which gives the level, the source name and the text.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
        public void Dispose() { }
    }
}
