using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.VFX;
using Host;

/// <summary>
/// The level scene (ground, SubScene with the baked combat entities and the enemy catalog) and the
/// assets registered under their Addressables labels (item prefabs, placeables, 3D sound objects).
/// </summary>
public static partial class Bootstrap
{
    public const string ItemsLabel = "Items";
    public const string LevelSceneGuid = "4c6576656c3031000000000000000001";
    public const string OutpostSceneGuid = "4c6576656c3031000000000000000002";

    /// <summary>Item and placeable prefabs (under the inactive "Prefabs" holder of the core scene).</summary>
    public static GameObject BackpackPrefab, BeltPrefab, AmmoPrefab, RiflePrefab, CratePrefab, SandbagsPrefab;
    public static GameObject PistolPrefab;

    /// <summary>The preset of every item's Take (copied over it on enable); the item menu excludes it,
    /// so a carried item offers no Take.</summary>
    private static Interaction_ScriptObj TakePreset;

    // Level layout in the entity world: the player stands at the origin looking +z, the base lies
    // behind it, the enemy lanes far ahead.
    public static readonly float3 BasePosition = new float3(0, 0, -20);
    public static readonly float3 UnitSpawnPosition = new float3(0, 1, -8);
    public static readonly float3 OutpostPosition = new float3(0, 1, 20);
    public static readonly float3[] LaneSpawns = { new float3(-25, 1, 70), new float3(25, 1, 70), new float3(30, 1, 80) };

    // ---------------- level scene ----------------

    private static void BuildLevelScene()
    {
        var level = new GameObject("Level");
        level.SetActive(false);

        // One of each item lying around the player, 1.5 m away every 45 degrees (none straight ahead):
        // within the interactor's reach when the player turns to it and looks down.
        var lying = new[] { AmmoPrefab, AmmoPrefab, PistolPrefab, CratePrefab, RiflePrefab, BeltPrefab, BackpackPrefab };
        for (int i = 0; i < lying.Length; i++)
        {
            var item = UnityEngine.Object.Instantiate(lying[i], level.transform);
            item.transform.position = Quaternion.Euler(0, 45 * (i + 1), 0) * new Vector3(0, 0, 1.5f);
        }

        // Effect objects the entities use: the explosion effect is live, the others are templates
        // that instances clone.
        var explosionVfx = Child(level, "ExplosionVFX").AddComponent<VisualEffect>();
        var templates = Child(level, "VFX Templates", false);
        var muzzleVfx = Child(templates, "MuzzleVFX").AddComponent<VisualEffect>();
        var trailVfx = Child(templates, "TrailVFX").AddComponent<VisualEffect>();

        // The control panel at the player's right, a step back from the items in front: one lamp
        // per light state, its trigger sounds the siren beside it, "Use" (quick interaction) triggers it.
        var panelGo = Child(level, "ControlPanel");
        panelGo.transform.position = new Vector3(2, 0, -1);
        Shape(panelGo, new Vector3(0.2f, 1.2f, 0.8f));
        var lights = new List<ControlPanel.LightEntry>();
        foreach (PanelLightState state in Enum.GetValues(typeof(PanelLightState)))
        {
            if (state == PanelLightState.None) continue;
            var lamp = Child(panelGo, state + "Lamp");
            lamp.transform.localPosition = new Vector3(-0.11f, 1f, 0.3f - 0.2f * lights.Count);
            lamp.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = lamp.name };
            lights.Add(new ControlPanel.LightEntry { lightObject = lamp, supportedStates = state });
        }
        var sirenGo = Child(level, "Siren");
        sirenGo.transform.position = new Vector3(2, 0, -2);
        var siren = sirenGo.AddComponent<SirenGenerator>();
        var panel = panelGo.AddComponent<ControlPanel>();
        var trigger = new UnityEngine.Events.UnityEvent();
        trigger.AddPersistentListener(siren.GenerateAndPlayLoop);
        Set(panel, ("lights", lights.ToArray()), ("trigger", trigger));
        panelGo.AddComponent<Interactable>().Interactions = new List<Interaction> { MakeInteraction("Use", "Use the control panel", panel.Trigger) };

        var subGo = Child(level, "Level SubScene");
        var sub = subGo.AddComponent<SubScene>();
        Serializer.Set(sub, "_SceneGUID", new Unity.Entities.Hash128(LevelSceneGuid));

        // A second SubScene without singletons: a forward outpost whose AssignSubScene can load
        // further copies of it (each brings its own spawner of two towers).
        var outpostGo = Child(level, "Outpost SubScene");
        var outpost = outpostGo.AddComponent<SubScene>();
        Serializer.Set(outpost, "_SceneGUID", new Unity.Entities.Hash128(OutpostSceneGuid));
        outpostGo.AddComponent<AssignSubScene>().subSceneToLoad = outpost;
        outpost.BakedContent = em => em.AddComponentData(em.CreateEntity(), new UnitSpawner
        {
            prefab = TowerPrefab(em, muzzleVfx), spawnCount = 2, position = OutpostPosition, rotation = quaternion.identity, radius = 4f
        });

        var catalogGo = Child(subGo, "EnemyCatalog");
        catalogGo.AddComponent<EnemyCatalogAuthoring>();
        EnemyEntry Entry(string name, int weight, int threatMin, Vector2Int group, int cost) =>
            Set(Child(catalogGo, name).AddComponent<EnemyEntry>(),
                ("weight", weight), ("threatMin", threatMin), ("groupSize", group), ("cost", cost));
        var walker = Entry("Walker", 10, 0, new Vector2Int(3, 6), 1);
        var hover = Entry("Hover", 6, 0, new Vector2Int(1, 2), 2);
        var flyer = Entry("Flyer", 4, 0, new Vector2Int(1, 2), 3);

        sub.BakedContent = em =>
        {
            var prefabs = BakeLevel(em, muzzleVfx, trailVfx, explosionVfx);
            // The baker left the catalog buffer empty: the entries come from the EnemyEntry objects.
            using var catalogs = em.CreateEntityQuery(ComponentType.ReadOnly<EnemyCatalogTag>());
            var entries = new[] { walker, hover, flyer };
            foreach (var catalog in catalogs.ToEntityArray(Allocator.Temp))
            {
                var buffer = em.GetBuffer<EnemyTypeEntry>(catalog);
                if (buffer.Length > 0) continue;
                for (int i = 0; i < entries.Length; i++)
                    buffer.Add(new EnemyTypeEntry
                    {
                        Prefab = prefabs[i], Weight = entries[i].Weight, ThreatMin = entries[i].ThreatMin,
                        GroupMin = entries[i].GroupSize.x, GroupMax = entries[i].GroupSize.y, Cost = entries[i].Cost
                    });
            }
        };
        level.SetActive(true);
    }

    /// <summary>The level's entities; returns the walker, hover and flyer prefabs.</summary>
    private static Entity[] BakeLevel(EntityManager em, VisualEffect muzzleVfx, VisualEffect trailVfx, VisualEffect explosionVfx)
    {
        em.AddComponentData(em.CreateEntity(), new PhysicsSettings
        {
            acceleration = 9.81f, maxFallSpeed = 30f, groundSnap = 0.25f, footOffset = 0.5f, downBorder = -50f
        });

        // Base, the box enemies blow up in, and the points they walk to.
        var baseEntity = Spatial(em, BasePosition);
        em.AddComponentData(baseEntity, new Base { health = 1000 });
        BoxEntity(em, BasePosition + new float3(0, 1.5f, 0), new float3(8, 3, 5), typeof(BaseDamageTrigger));
        foreach (var x in new[] { -5f, 0f, 5f })
        {
            float3 p = BasePosition + new float3(x, 1, 4);
            em.AddComponentData(Spatial(em, p), new BaseTargetPoint { Position = p });
        }

        // Walkable ground (top at y = 0) and a rock off the lanes.
        BoxEntity(em, new float3(0, -0.5f, 0), new float3(200, 0.5f, 200), typeof(Ground));
        BoxEntity(em, new float3(45, 1, 20), new float3(3, 2, 3), typeof(Obstacle), typeof(Ground));

        // Lanes: the director uses the first point of each lane.
        for (int i = 0; i < LaneSpawns.Length; i++)
        {
            var sp = em.CreateEntity();
            em.AddComponent<EnemySpawnTag>(sp);
            em.AddComponentData(sp, new SpawnPoint
            {
                Position = LaneSpawns[i], Radius = 4f, HoverOffsetY = 2f, FlyingOffsetY = 14f, LaneId = (ushort)Math.Min(i, 1)
            });
        }

        // Enemy prefabs: ground walker, hovering drone, flying bomber.
        var walker = Enemy(em, health: 100, armor: 10, speed: 4, climb: 2, range: 10, damage: 8, fireRate: 60, score: 10);
        em.AddComponentData(walker, new Box { rotation = quaternion.identity, inverseRotation = quaternion.identity, halfExtents = new float3(0.5f, 1, 0.5f) });
        var hover = Enemy(em, health: 80, armor: 0, speed: 6, climb: 3, range: 15, damage: 6, fireRate: 90, score: 15);
        em.AddComponent<Hover>(hover);
        em.AddComponentData(hover, new AirMotion
        {
            agl = 3, maxAGL = 5, altitudeDamping = 0.2f, turnResponsiveness = 1, directAttack = true, directAttackDistance = 12
        });
        var flyer = Enemy(em, health: 60, armor: 0, speed: 10, climb: 4, range: 20, damage: 10, fireRate: 60, score: 20);
        em.AddComponent<Flying>(flyer);
        em.AddComponentData(flyer, new AirMotion
        {
            agl = 12, maxAGL = 15, altitudeBias = 0.5f, turnResponsiveness = 1, bankAmount = 0.5f, holdTargetMinHeight = true
        });
        em.AddComponentData(flyer, new TrailPlayRequest { type = TrailType.Rocket });

        var tower = TowerPrefab(em, muzzleVfx);
        em.AddComponentData(em.CreateEntity(), new UnitSpawner
        {
            prefab = tower, spawnCount = 3, position = UnitSpawnPosition, rotation = quaternion.identity, radius = 6f
        });

        // Effects: one trail prefab for every trail type, the global explosion effect.
        var trail = Spatial(em, float3.zero, true);
        em.AddComponentObject(trail, trailVfx);
        foreach (TrailType type in Enum.GetValues(typeof(TrailType)))
            em.AddComponentData(em.CreateEntity(), new TrailVFXTemplate { type = type, prefab = trail, persistSeconds = 1.5f });
        var explosions = em.CreateEntity();
        em.AddComponent<GlobalExplosionVFX>(explosions);
        em.AddComponentObject(explosions, explosionVfx);

        return new[] { walker, hover, flyer };
    }

    /// <summary>Tower prefab: root (combat data) with a body turning on Y and a head pitching on X
    /// that carries the muzzle effect.</summary>
    private static Entity TowerPrefab(EntityManager em, VisualEffect muzzleVfx)
    {
        var tower = Spatial(em, float3.zero, true);
        em.AddComponent<Unit>(tower);
        em.AddComponent<Tower>(tower);
        em.AddComponent<Alive>(tower);
        em.AddComponentData(tower, Combat(1500, 50, 0, 0, 45, 6, false, 0));
        em.AddComponentData(tower, new EntityWeapon
        {
            damage = new Damage { explosive = 30 }, accuracy = 0.85f, fireRate = 240, threshold = 0.9f,
            mag = 30, magSize = 30, ammo = 3000, reloadTime = 2f
        });
        em.AddComponentData(tower, Tracking(tower));
        var body = Spatial(em, new float3(0, 0.5f, 0), true);
        em.AddComponentData(body, new Parent { Value = tower });
        em.AddComponentData(body, new EntityBody { Parent = tower });
        var head = Spatial(em, new float3(0, 0.5f, 0), true);
        em.AddComponentData(head, new Parent { Value = body });
        em.AddComponentData(head, new EntityHead { Parent = tower });
        em.AddComponentData(head, new WeaponVFX { mode = WeaponVFXMode.Continuous, fireSfxType = SoundType.WeaponFire });
        em.AddComponentObject(head, muzzleVfx);
        var group = em.AddBuffer<LinkedEntityGroup>(tower);
        foreach (var e in new[] { tower, body, head }) group.Add(new LinkedEntityGroup { Value = e });
        return tower;
    }

    private static Entity Spatial(EntityManager em, float3 p, bool prefab = false)
    {
        var e = em.CreateEntity();
        em.AddComponentData(e, LocalTransform.FromPosition(p));
        em.AddComponentData(e, new LocalToWorld
        {
            Value = new float4x4 { c0 = new float4(1, 0, 0, 0), c1 = new float4(0, 1, 0, 0), c2 = new float4(0, 0, 1, 0), c3 = new float4(p.x, p.y, p.z, 1) }
        });
        if (prefab) em.AddComponent<Prefab>(e);
        return e;
    }

    private static void BoxEntity(EntityManager em, float3 center, float3 half, params Type[] tags)
    {
        var e = em.CreateEntity(Array.ConvertAll(tags, t => (ComponentType)t));
        em.AddComponentData(e, new Box
        {
            position = center, rotation = quaternion.identity, inverseRotation = quaternion.identity,
            halfExtents = half, direction = new float3(0, 0, 1)
        });
    }

    private static CombatEntity Combat(int health, int armor, float speed, float climb, float range, float turn, bool explode, int score) => new CombatEntity
    {
        stats = new CombatStats { health = health, speed = speed, climbSpeed = climb, range = new MinMaxRange { min = 0, max = range } },
        resistance = new Resistance { armor = armor },
        rotation = quaternion.identity, bodyRotation = quaternion.identity, headRotation = quaternion.identity,
        rotationSpeed = turn, explodeOnDestroy = explode, score = score
    };

    private static EntityTracking Tracking(Entity self) =>
        new EntityTracking { retargetCooldown = 1f, ForceRetargetChance = 0.25f, sourceEntity = self };

    private static Entity Enemy(EntityManager em, int health, int armor, float speed, float climb, float range, int damage, float fireRate, int score)
    {
        var e = Spatial(em, float3.zero, true);
        em.AddComponent<Enemy>(e);
        em.AddComponent<Alive>(e);
        em.AddComponentData(e, Combat(health, armor, speed, climb, range, 6, true, score));
        em.AddComponentData(e, new EntityWeapon
        {
            damage = new Damage { explosive = damage }, accuracy = 0.6f, fireRate = fireRate, threshold = 0.8f,
            mag = 10, magSize = 10, ammo = 200, reloadTime = 2f
        });
        em.AddComponentData(e, Tracking(e));
        em.AddComponentData(e, new Sphere());
        return e;
    }

    // ---------------- assets ----------------

    private static void RegisterAssets()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);

        TakePreset = ScriptableObject.CreateInstance<Interaction_ScriptObj>();
        TakePreset.name = TakePreset.Title = "Take";
        TakePreset.info_text = new InteractionInfo { general = "Pick up the item", tooltip = "Pick up the item" };

        var backpackGrid = ScriptableObject.CreateInstance<ContainerDefinition>();
        backpackGrid.name = "Backpack Grid";
        Set(backpackGrid, ("width", 5), ("height", 6));
        BackpackPrefab = ItemPrefab(holder, "Backpack", "backpack", ItemCategory.Wearable, 3, 3, 1, 1, 2.5f, new Vector3(0.5f, 0.6f, 0.3f));
        Set(BackpackPrefab.AddComponent<Wearable>(), ("slot", EquipmentSlot.Backpack), ("providesContainer", true), ("containerDef", backpackGrid));

        var beltGrid = ScriptableObject.CreateInstance<ContainerProfile>();
        beltGrid.name = "Belt Sections";
        Set(beltGrid, ("sections", new List<ContainerProfile.SectionDef>
        {
            new ContainerProfile.SectionDef { id = "Main", width = 4, height = 1 },
            new ContainerProfile.SectionDef { id = "Quick", width = 2, height = 1, quickUse = true }
        }));
        BeltPrefab = ItemPrefab(holder, "Belt", "belt", ItemCategory.Wearable, 2, 1, 1, 1, 0.6f, new Vector3(0.4f, 0.1f, 0.4f));
        Set(BeltPrefab.AddComponent<Wearable>(), ("slot", EquipmentSlot.Belt), ("providesContainer", true), ("containerProfile", beltGrid));

        AmmoPrefab = ItemPrefab(holder, "Ammo Box", "ammo_556", ItemCategory.Ammo, 1, 1, 60, 30, 0.02f, new Vector3(0.2f, 0.12f, 0.1f));
        RiflePrefab = ItemPrefab(holder, "Rifle", "rifle", ItemCategory.Weapon, 4, 2, 1, 1, 3.5f, new Vector3(0.08f, 0.25f, 0.9f));
        Set(RiflePrefab.AddComponent<Weapon>(), ("handType", WeaponHandType.TwoHand));
        PistolPrefab = ItemPrefab(holder, "Pistol", "pistol", ItemCategory.Weapon, 2, 1, 1, 1, 0.9f, new Vector3(0.04f, 0.14f, 0.22f));
        Set(PistolPrefab.AddComponent<Weapon>(), ("handType", WeaponHandType.OneHand));
        CratePrefab = ItemPrefab(holder, "Supply Crate", "crate", ItemCategory.Placeable, 2, 2, 1, 1, 8f, new Vector3(0.8f, 0.6f, 0.8f), placeable: true);

        // A placeable that is no item: only collider and renderer.
        SandbagsPrefab = Child(holder, "Sandbags");
        Shape(SandbagsPrefab, new Vector3(1.2f, 0.6f, 0.5f));

        foreach (var item in new[] { BackpackPrefab, BeltPrefab, AmmoPrefab, RiflePrefab, PistolPrefab, CratePrefab })
            AssetRegistry.Register(ItemsLabel, item);
        AssetRegistry.Register(PlaceablesLabel, SandbagsPrefab);
        AssetRegistry.Register(PlaceablesLabel, CratePrefab);
    }

    /// <summary>Box collider resting on the pivot (just clear of the floor, so a placed ghost does
    /// not touch the ground it stands on) and a renderer with a blank material.</summary>
    private static void Shape(GameObject go, Vector3 size)
    {
        var collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0, size.y / 2 + 0.02f, 0);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = go.name };
    }

    private static GameObject ItemPrefab(GameObject holder, string name, string id, ItemCategory category, int width, int height,
        int stackMax, int stackSize, float weight, Vector3 size, bool placeable = false)
    {
        var go = Child(holder, name);
        Shape(go, size);
        var item = go.AddComponent<Item>();
        Set(item, ("id", id), ("displayName", name), ("description", name + "."), ("category", category),
            ("icon", new Texture2D(64, 64) { name = name + " Icon" }), ("width", width), ("height", height),
            ("stackMax", stackMax), ("stackSize", stackSize), ("weightPerUnit", weight));

        var data = go.AddComponent<snapshot_data>();
        data.Size = size;
        data.Offset = new Vector3(0, size.y / 2, 0);

        // The first interaction is the quick one; listeners target the item, as the prefab wired them.
        var take = MakeInteraction("Take", "Pick up " + name, item.OnTake);
        Set(take, ("scriptObj", TakePreset));
        var inspect = MakeInteraction("Inspect", "Look at " + name, item.OnInspect);
        var list = new List<Interaction> { take, inspect };
        Set(item, ("taking", take), ("inspect", inspect));
        if (placeable)
        {
            var place = MakeInteraction("Place", "Set down " + name, item.OnPlace);
            list.Add(place);
            Set(item, ("placing", place));
        }
        go.AddComponent<Interactable>().Interactions = list;
        return go;
    }

    /// <summary>An interaction whose event calls the given method; text is reported on success, error on failure.</summary>
    private static Interaction MakeInteraction(string title, string text, Action call, string error = null)
    {
        var interaction = new Interaction
        {
            Title = title,
            info_text = new InteractionInfo { general = text, tooltip = text, error = error },
            Interact = new UnityEngine.Events.UnityEvent<int, float, string>()
        };
        interaction.Interact.AddPersistentListener(call);
        return interaction;
    }

    /// <summary>One 3D sound asset per SoundType (None excepted), with blank near and far clips.</summary>
    internal static List<SoundObject> BuildSoundObjects()
    {
        var sounds = new List<SoundObject>();
        foreach (SoundType type in Enum.GetValues(typeof(SoundType)))
        {
            if (type == SoundType.None) continue;
            var so = ScriptableObject.CreateInstance<SoundObject>();
            so.name = type.ToString();
            so.type = type;
            Set(so, ("nearClips", new List<AudioClip> { Blank(type + " Near") }), ("farClips", new List<AudioClip> { Blank(type + " Far") }));
            sounds.Add(so);
        }
        return sounds;
    }
}
