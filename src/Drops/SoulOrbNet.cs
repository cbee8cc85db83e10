/*
 * Keeps a ledger of soul orbs shared among peers that answered the hello handshake. Each orb has
 * an authority, the peer uid that spawned it, and only that peer's removal and pickup decisions
 * count. Tick drives the session: it resets all state when the ZNet instance changes, registers
 * the handlers when the ZRoutedRpc instance changes, sends one hello, expires orbs and stale
 * claims, and on the server drops disconnected peers. A pickup either resolves on the authority
 * directly, or is recorded as a claim and sent to the authority. The authority then removes the
 * orb, grants EMC or replies with a grant, and broadcasts Gone. The client credits at most the
 * value it claimed.
 */
using System;
using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Drops
{
    /// <summary>Мультиплеерный протокол орбов душ — только для пиров с модом.</summary>
    internal static class SoulOrbNet
    {
        private const string RpcHello = "EEV_OrbHello";
        private const string RpcSpawn = "EEV_OrbSpawn";
        private const string RpcClaim = "EEV_OrbClaim";
        private const string RpcGrant = "EEV_OrbGrant";
        private const string RpcGone = "EEV_OrbGone";

        private const double MirrorGraceSeconds = 3.0;
        private const double ClaimTtlSeconds = 30.0;
        private const float RejectLogInterval = 5f;
        private const float PeerSyncInterval = 5f;

        /// <summary>
        /// Holds both own orbs and mirrors of other peers' orbs; an entry's Authority tells them
        /// apart.
        /// </summary>
        private static readonly OrbLedger Ledger = new OrbLedger();
        /// <summary>
        /// Pending pickup requests this peer sent, keyed by orb id and checked again when a grant
        /// arrives.
        /// </summary>
        private static readonly OrbClaims Claims = new OrbClaims();
        /// <summary>
        /// Uids of peers that sent a hello. Broadcast only reaches these, so peers without the
        /// handshake never get orb RPCs.
        /// </summary>
        private static readonly HashSet<long> ModdedPeers = new HashSet<long>();
        private static ZRoutedRpc _registered;
        private static ZNet _world;
        private static bool _helloSent;
        /// <summary>
        /// Incremented on every local spawn and never reset, so ids from this peer stay distinct
        /// across world changes.
        /// </summary>
        private static int _counter;
        private static float _nextRejectLog;
        private static float _nextPeerSync;

        private static long LocalUid => ZNet.instance != null ? ZNet.GetUID() : 0L;

        /// <summary>Вызывается каждый UpdateChraracter (после SoulOrb.Tick): жизненный цикл, истечение, протокольное здоровье.</summary>
        public static void Tick()
        {
            var net = ZNet.instance;
            // A new ZNet instance means a new session; orbs, claims and peers from the previous
            // one are discarded before anything else runs.
            if (!ReferenceEquals(net, _world))
            {
                _world = net;
                Ledger.Reset();
                Claims.Clear();
                ModdedPeers.Clear();
                SoulOrb.ClearAll();
                _helloSent = false;
            }

            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            if (!ReferenceEquals(rpc, _registered))
            {
                _registered = rpc;
                Register(rpc);
                // Handlers are bound per ZRoutedRpc instance, so a replaced instance needs a fresh
                // registration and a fresh hello.
                _helloSent = false;
            }

            if (!_helloSent && net != null)
            {
                _helloSent = true;
                var hello = new ZPackage();
                // Target 0 addresses every peer; modded peers answer through OnHello.
                rpc.InvokeRoutedRPC(0L, RpcHello, hello);
            }

            var now = Time.time;
            // Зеркала живут на 3 с дольше собственных орбов: убирание на владельце — авторитетное решение.
            var expired = Ledger.Prune(now, e => SoulOrbConfig.LifetimeSeconds + (e.Authority != LocalUid ? MirrorGraceSeconds : 0.0));
            foreach (var e in expired)
            {
                SoulOrb.Hide(e.Id);
                // Only the authority announces an expiry; mirrors are hidden locally without any
                // message.
                if (e.Authority == LocalUid)
                {
                    Broadcast(RpcGone, p => p.Write(e.Id));
                }
            }

            Claims.Prune(now, ClaimTtlSeconds);
            SyncModdedPeers();
        }

        private static void SyncModdedPeers()
        {
            var net = ZNet.instance;
            // Only the server prunes, and only when it knows at least one modded peer.
            if (net == null || !net.IsServer() || ModdedPeers.Count == 0)
            {
                return;
            }
            if (Time.time < _nextPeerSync)
            {
                return;
            }
            _nextPeerSync = Time.time + PeerSyncInterval;
            var connected = new HashSet<long>();
            foreach (var peer in net.GetConnectedPeers())
            {
                connected.Add(peer.m_uid);
            }
            // Drops peers that have disconnected since the last pass, so Broadcast stops sending
            // to them; this runs at most once every PeerSyncInterval seconds.
            ModdedPeers.RemoveWhere(uid => !connected.Contains(uid));
        }

        /// <summary>Спавн орба владельцем. Единица EMC принадлежит ровно одному орбу.</summary>
        public static void Spawn(Vector3 position, long value, int colorKey, bool boss, double spawnY)
        {
            if (value <= 0L)
            {
                return;
            }
            var now = Time.time;

            // На вместимость владелец прицельно удаляет самый старый живой орб — глобально тем же потоком событий, что и остальные.
            if (Ledger.Count >= SoulOrbConfig.MaxOrbs)
            {
                // At capacity, the oldest orb is evicted through the same Gone path as an expiry.
                // If none can be found, the new orb is not spawned.
                var oldest = Ledger.FindOldest();
                if (oldest == null)
                {
                    return;
                }
                Ledger.Remove(oldest.Id);
                SoulOrb.Hide(oldest.Id);
                Broadcast(RpcGone, p => p.Write(oldest.Id));
            }

            // Publish runs only when the ledger returns an entry.
            var indexedEntry = Ledger.Add(new OrbLedger.Entry
            {
                Id = $"{LocalUid}:{++_counter}",
                Value = value,
                ColorKey = colorKey,
                Boss = boss,
                Authority = LocalUid,
                Born = now,
                X = position.x,
                Y = position.y,
                Z = position.z,
                SpawnY = spawnY,
            });
            if (indexedEntry != null)
            {
                Publish(indexedEntry);
            }
        }

        private static void Publish(OrbLedger.Entry entry)
        {
            SoulOrb.Show(entry);
            Broadcast(RpcSpawn, p => WriteEntry(p, entry));
        }

        /// <summary>Подбор: локально — на месте; клиент — заявка владельцу; EMC начисляется только после подтверждения.</summary>
        public static void RequestPickup(string id)
        {
            OrbLedger.Entry entry;
            // Orbs already marked claimed cannot be requested again.
            if (!Ledger.TryGet(id, out entry) || entry.Claimed)
            {
                return;
            }
            if (entry.Authority == LocalUid)
            {
                ResolveClaim(LocalUid, id);
                return;
            }
            // Records the value as seen locally; OnGrant later caps the credited amount to this
            // value.
            Claims.Add(id, entry.Authority, entry.Value, Time.time);
            Send(entry.Authority, RpcClaim, p => p.Write(id));
        }

        private static void ResolveClaim(long claimer, string id)
        {
            OrbLedger.Entry entry;
            // Only proceeds when the ledger's TryClaim succeeds, so a failed second claim for the
            // same id grants nothing.
            if (!Ledger.TryClaim(id, out entry))
            {
                return;
            }
            // The orb is removed and collected before the grant is sent, so a repeated claim for
            // this id finds no entry in OnClaim.
            Ledger.Remove(id);
            SoulOrb.Collect(id);
            if (claimer == LocalUid)
            {
                Grant(entry.Value);
            }
            else
            {
                Send(claimer, RpcGrant, p =>
                {
                    p.Write(id);
                    p.Write(entry.Value);
                });
            }
            // The claimer gets this too; by then it has already removed the orb in OnGrant.
            Broadcast(RpcGone, p => p.Write(id));
        }

        /// <summary>Начисление сырого остатка — без ActivityTracker и mark: души не множатся и не ловят активные множители.</summary>
        private static void Grant(long value)
        {
            var plugin = Plugin.Instance;
            var player = Player.m_localPlayer;
            // Without a local player or available data, the value is dropped and not queued.
            if (plugin?.Data == null || player == null || !plugin.Data.IsAvailable)
            {
                return;
            }
            if (value <= 0L)
            {
                return;
            }
            plugin.AddEmc(value);
            if (SoulOrbConfig.Messages)
            {
                player.Message(MessageHud.MessageType.Center, Loc.Fmt($"Душа: +{value} EMC", $"Soul: +{value} EMC"));
            }
            plugin.Log.LogInfo($"Души: орб собран, +{value} EMC");
        }

        // ---------- протокол ----------

        private static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcHello, OnHello);
            rpc.Register<ZPackage>(RpcSpawn, OnSpawn);
            rpc.Register<ZPackage>(RpcClaim, OnClaim);
            rpc.Register<ZPackage>(RpcGrant, OnGrant);
            rpc.Register<ZPackage>(RpcGone, OnGone);
            Plugin.Instance?.Log.LogInfo("Души: RPC орбов зарегистрированы (общие орбы).");
        }

        /// <summary>
        /// Replying only when the peer is new stops two peers from trading hellos endlessly.
        /// </summary>
        private static void OnHello(long sender, ZPackage pkg)
        {
            if (sender == LocalUid)
            {
                return;
            }
            if (!ModdedPeers.Add(sender))
            {
                return;
            }
            // Обратный hello: каждая сторона шлёт hello один раз за сессию → без петель.
            Send(sender, RpcHello, _ => { });
            // Sends this peer's live orbs to the newcomer, so it sees orbs spawned before it
            // joined.
            SendSnapshot(sender);
        }

        private static void OnSpawn(long sender, ZPackage pkg)
        {
            // Reads in exactly the order WriteEntry writes; changing either side breaks the other.
            var e = new OrbLedger.Entry
            {
                Id = pkg.ReadString(),
                Value = pkg.ReadLong(),
                ColorKey = pkg.ReadInt(),
                Boss = pkg.ReadBool(),
                Authority = pkg.ReadLong(),
                X = pkg.ReadDouble(),
                Y = pkg.ReadDouble(),
                Z = pkg.ReadDouble(),
                SpawnY = pkg.ReadDouble(),
            };
            OrbLedger.Entry existing;
            // A spawn is accepted only from the peer named as authority, and never for an id that
            // a different authority already holds.
            if (e.Authority != sender || Ledger.TryGet(e.Id, out existing) && existing.Authority != e.Authority)
            {
                RejectRpc(RpcSpawn, sender, $"орб '{e.Id}': отправитель не авторитет");
                return;
            }
            e.Born = Time.time; // локальное окно видимости — от приёма, без запасов в будущем
            var indexedEntry = Ledger.Add(e);
            if (indexedEntry != null)
            {
                SoulOrb.Show(indexedEntry);
            }
        }

        private static void OnClaim(long sender, ZPackage pkg)
        {
            var id = pkg.ReadString();
            OrbLedger.Entry entry;
            // Ignored unless this peer is the orb's authority; the requester's claim then times
            // out after ClaimTtlSeconds.
            if (!Ledger.TryGet(id, out entry) || entry.Authority != LocalUid)
            {
                return; // уже убран/собран — заявка просрочится на стороне клиента
            }
            ResolveClaim(sender, id);
        }

        private static void OnGrant(long sender, ZPackage pkg)
        {
            var id = pkg.ReadString();
            var value = pkg.ReadLong();
            long claimed;
            // Succeeds only for a pending, unexpired claim on this id made to this sender.
            if (!Claims.TryConsume(id, sender, Time.time, ClaimTtlSeconds, out claimed))
            {
                RejectRpc(RpcGrant, sender, $"орб '{id}': нет заявки на подбор или отправитель не авторитет");
                return; // дубликат или несанкционированный грант
            }
            Ledger.Remove(id);
            SoulOrb.Collect(id);
            if (value > claimed)
            {
                Plugin.Instance?.Log.LogInfo($"Души: грант орба '{id}' урезан до цены заявки: {value} → {claimed}.");
            }
            // Credits the smaller of the two values: if the claim was for 300 and the grant says
            // 500, 300 is credited.
            Grant(Math.Min(value, claimed));
        }

        private static void OnGone(long sender, ZPackage pkg)
        {
            var id = pkg.ReadString();
            OrbLedger.Entry entry;
            // A Gone is rejected only when the orb is known and the sender is not its authority;
            // an unknown id passes and removes nothing.
            if (Ledger.TryGet(id, out entry) && entry.Authority != sender)
            {
                RejectRpc(RpcGone, sender, $"орб '{id}': отправитель не авторитет");
                return;
            }
            Ledger.Remove(id);
            SoulOrb.Hide(id);
        }

        private static void RejectRpc(string method, long sender, string reason)
        {
            // Logs at most one warning per RejectLogInterval; other rejections in that window are
            // silent.
            if (Time.time < _nextRejectLog)
            {
                return;
            }
            _nextRejectLog = Time.time + RejectLogInterval;
            Plugin.Instance?.Log.LogWarning($"Души: {method} от пира {sender} отклонён ({reason}).");
        }

        private static void WriteEntry(ZPackage p, OrbLedger.Entry e)
        {
            p.Write(e.Id);
            p.Write(e.Value);
            p.Write(e.ColorKey);
            p.Write(e.Boss);
            p.Write(e.Authority);
            p.Write(e.X);
            p.Write(e.Y);
            p.Write(e.Z);
            p.Write(e.SpawnY);
        }

        private static void SendSnapshot(long peer)
        {
            foreach (var e in Ledger.Entries)
            {
                // Only unclaimed orbs this peer owns; mirrors are left for their own authorities
                // to send.
                if (!e.Claimed && e.Authority == LocalUid)
                {
                    Send(peer, RpcSpawn, p => WriteEntry(p, e));
                }
            }
        }

        private static void Send(long target, string method, Action<ZPackage> write)
        {
            var rpc = ZRoutedRpc.instance;
            // Never sends to itself, so a local claim or broadcast cannot loop back.
            if (rpc == null || target == LocalUid)
            {
                return;
            }
            var pkg = new ZPackage();
            write(pkg);
            rpc.InvokeRoutedRPC(target, method, pkg);
        }

        private static void Broadcast(string method, Action<ZPackage> write)
        {
            foreach (var peer in ModdedPeers)
            {
                Send(peer, method, write);
            }
        }
    }
}
