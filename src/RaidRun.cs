/*
 * Runs one called raid attempt at a time through its countdown, running and finished stages, with
 * every method sharing the attempt through static fields. Begin records the sign and state and
 * persists them. Each Tick call then hands off to TickCountdown, which starts the game's random
 * event when the countdown runs out, or to TickRunning, which tracks participants, deaths and
 * absence until that event ends. Finish records the outcome, gives rewards to winners through
 * Rewards, messages the participants who are online, appends a chronicle entry and then clears the
 * state. Restore rebuilds the attempt after a restart, either from ActiveFile or from the state
 * stored on the sign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Elralix.Chronicle;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    internal static class RaidRun
    {
        /// <summary>Идёт ли попытка или любой набег игры. Нужно, чтобы второй вызов не перебил первый.</summary>
        public static bool Busy => _state != null || RandEventSystem.instance.GetCurrentRandomEvent() != null;

        /// <summary>Табличка именно этой попытки.</summary>
        public static bool IsActiveSign(ZDOID id) => _state != null && id == _sign;

        /// <summary>
        /// Returns the live state object, not a snapshot, so callers share the instance that Tick
        /// and Finish change. It is null when no attempt is active.
        /// </summary>
        internal static AttemptState Current => _state;

        /// <summary>Снять идущий набег по команде игрока.</summary>
        internal static string Stop(string admin)
        {
            // Having no attempt is reported as a message to the caller, not as an error.
            if (_state == null) return "попытки набега сейчас нет";

            string eventName = _state.Event;
            bool wasRunning = _state.Stage == Stage.Running;

            RandomEvent current = RandEventSystem.instance.GetCurrentRandomEvent();

            bool endedGameRaid = false;
            // The game's event is reset only when this attempt reached Running and the current
            // event has its name. A foreign raid, or an attempt still counting down, is left
            // untouched.
            if (wasRunning && current != null && current.m_name == eventName)
            {
                RandEventSystem.instance.ResetRandomEvent();
                endedGameRaid = true;
            }

            Plugin.Log.LogInfo($"Зов набега: попытка {eventName} снята по команде ({Elralix.Admin.AdminProtocol.ForLog(admin)}).");

            // The sign may have been destroyed since Begin. A sign-called attempt without its sign
            // is dropped with no result recorded. An attempt started by command has no sign and
            // still goes through Finish, which saves to ActiveFile.
            ZDO sign = _sign.IsNone() ? null : ZDOMan.instance.GetZDO(_sign);
            if (sign == null && !_state.ByCommand)
            {
                Clear();
                return $"набег {eventName} снят; табличка не найдена — итог не записан";
            }

            // Abandoned yields no winners in Finish, so no rewards are given, and Finish also
            // clears the attempt.
            Finish(sign, Outcome.Abandoned);
            // The suffix separates three cases: the game's raid was ended here, the attempt was
            // running but its event was already gone or replaced, or it was still in countdown.
            return $"набег {eventName} снят с итогом «брошено», награды не выдаются"
                   + (endedGameRaid ? "; набег игры сброшен, его враги остаются в мире"
                      : wasRunning ? "; набега игры уже не было" : "; набег не успел начаться");
        }

        /// <summary>
        /// Rebuilt from the stored coordinates, so it is valid only while _state is set.
        /// </summary>
        private static Vector3 Pos => new Vector3(_state.PosX, _state.PosY, _state.PosZ);

        public static void Begin(ZDO sign, AttemptState state)
        {
            // The sign is null for attempts started by command. _sign then stays None and Save
            // writes the state to ActiveFile instead.
            _sign = sign?.m_uid ?? ZDOID.None;
            _state = state;
            // Resetting this lets the first round-mark countdown value appear even if the previous
            // attempt showed the same number.
            _lastShown = -1;
            Save(sign);
            // Records the sign id so that Restore can find the sign and read the state stored on
            // it.
            if (sign != null) ActiveFile.Set(_sign);

            string title = Texts.Title(state.Event);
            Show(sign, Texts.Countdown(title, Plugin.CountdownSeconds.Value));
            // The start message reaches players within 96 m horizontally of the call point,
            // whether or not a sign exists.
            World.MessageNear(Pos, 96f, Texts.StartMessage(title, Plugin.CountdownSeconds.Value));

            Plugin.Log.LogInfo($"Зов набега: вызов {state.Event} (уровень {state.Tier}, трофей {state.Trophy}) "
                               + (state.ByCommand ? "по команде у игрока" : "игроком")
                               + $" {state.Caller} у {Pos}, отсчёт {Plugin.CountdownSeconds.Value} с.");
        }

        private static void Save(ZDO sign)
        {
            // The state lives on the sign ZDO when there is a sign and in ActiveFile otherwise.
            // Restore reads from the same two places.
            if (sign != null) World.WriteState(sign, _state);
            else ActiveFile.SetState(_state);
        }

        private static void Show(ZDO sign, string text)
        {
            // With no sign nothing is shown here, so callers send chat messages in its place.
            if (sign != null) World.SetSignText(sign, text);
        }

        /// <summary>Поднять текущую попытку после перезапуска.</summary>
        public static void Restore()
        {
            ZDO sign = null;
            AttemptState state = ActiveFile.State;
            string where = "по команде";
            // An attempt of a world hosted earlier in this process is not carried into this one.
            _state = null;
            _sign = ZDOID.None;
            _emptySince = -1;
            _lastShown = -1;

            // No state in ActiveFile means the attempt was sign-based, so the serialized state is
            // read from the sign that ActiveFile.Current points to.
            if (state == null)
            {
                if (ActiveFile.Current.IsNone()) return;
                where = ActiveFile.Current.ToString();
                sign = ZDOMan.instance.GetZDO(ActiveFile.Current);
                state = sign != null ? World.ReadState(sign) : null;
            }

            // Unreadable or already finished attempts are forgotten, so the next restart does not
            // try them again.
            if (state == null || state.Stage == Stage.Done)
            {
                Plugin.Log.LogWarning($"Зов набега: активная попытка {where} не найдена или уже завершена — забыта.");
                ActiveFile.Set(ZDOID.None);
                return;
            }
            // Rejects a corrupt tier before it can reach rewards, matching the same 1..MaxTier
            // check in Rewards.Give.
            if (state.Tier < 1 || state.Tier > RaidTable.MaxTier)
            {
                Plugin.Log.LogWarning($"Зов набега: у попытки {where} уровень {state.Tier} вне 1..{RaidTable.MaxTier} — забыта.");
                ActiveFile.Set(ZDOID.None);
                return;
            }

            _sign = sign?.m_uid ?? ZDOID.None;
            _state = state;

            if (state.Stage == Stage.Countdown)
            {
                // The countdown restarts at full length. With 60 configured seconds and 5 left
                // before the restart, it counts from 60 again.
                state.CountdownAt = World.Now;
                Save(sign);
                Plugin.Log.LogInfo($"Зов набега: восстановлен отсчёт {state.Event} — начат заново.");
                return;
            }

            // Идёт набег — игра должна была восстановить его сама.
            RandomEvent active = RandEventSystem.instance.GetCurrentRandomEvent();
            // If the game restored no event, or a different one, the attempt ends as Disrupted.
            if (active == null || active.m_name != state.Event)
            {
                Plugin.Log.LogInfo($"Зов набега: набег {state.Event} не восстановлен игрой после перезапуска.");
                Finish(sign, Outcome.Disrupted);
                return;
            }

            // Progress is resumed from the game's event so that RaidOutcome.OnEventGone can later
            // judge the end from real time. _emptySince was already reset above, so the absence
            // timer starts over.
            _duration = active.m_duration;
            _lastTime = active.m_time;
            Plugin.Log.LogInfo($"Зов набега: восстановлен набег {state.Event}, время {active.m_time:0}/{active.m_duration:0} с, участников {state.Participants.Count}.");
        }

        public static void Tick()
        {
            if (_state == null) return;

            // The sign is fetched again on every tick. A sign-based attempt whose sign is gone is
            // cleared without Finish, so it gets no rewards and no chronicle entry, and a running
            // game event continues.
            ZDO sign = _sign.IsNone() ? null : ZDOMan.instance.GetZDO(_sign);
            if (sign == null && !_state.ByCommand)
            {
                Plugin.Log.LogWarning(_state.Stage == Stage.Countdown
                    ? $"Зов набега: табличка разрушена до начала набега — набег {_state.Event} отменён."
                    : $"Зов набега: табличка попытки {_state.Event} разрушена — итог не засчитывается, набег доигрывается сам.");
                Clear();
                return;
            }

            if (_state.Stage == Stage.Countdown) TickCountdown(sign);
            else TickRunning(sign);
        }

        // ---------------------------------------------------------------- фаза отсчёта

        private static void TickCountdown(ZDO sign)
        {
            // Remaining seconds are rounded up. With CountdownAt 100, 60 seconds configured and
            // now 140.3, the remainder is 19.7, so left is 20.
            int left = Mathf.CeilToInt((float)(_state.CountdownAt + Plugin.CountdownSeconds.Value - World.Now));
            string title = Texts.Title(_state.Event);

            if (left > 0)
            {
                // табличку переписываем только на круглых отметках и в последние секунды
                if (left != _lastShown && (left % 10 == 0 || left <= 5))
                {
                    // Remembering the shown value stops several ticks within one second from
                    // rewriting it. The value 20 is written once, 19 is skipped, and 5 down to 1
                    // are each written.
                    _lastShown = left;
                    Show(sign, Texts.Countdown(title, left));
                    // Without a sign, chat messages at 30 and 10 take the place of the board. Both
                    // values already pass the round-mark check.
                    if (sign == null && (left == 30 || left == 10))
                        World.MessageNear(Pos, 96f, Texts.Countdown(title, left));
                }
                return;
            }

            // отсчёт вышел, идёт чужой набег — ждём его конца, своим не перебиваем
            if (RandEventSystem.instance.GetCurrentRandomEvent() != null)
            {
                if (!_waitLogged)
                {
                    // The wait is logged once, and the flag is cleared when the raid finally
                    // starts.
                    _waitLogged = true;
                    Plugin.Log.LogInfo($"Зов набега: идёт чужой набег — {_state.Event} ждёт его конца.");
                }
                return;
            }

            _waitLogged = false;
            // The game gives no success result here, so the event is read back and its name
            // compared to confirm it started.
            RandEventSystem.instance.SetRandomEventByName(_state.Event, Pos);
            RandomEvent started = RandEventSystem.instance.GetCurrentRandomEvent();
            if (started == null || started.m_name != _state.Event)
            {
                Plugin.Log.LogError($"Зов набега: игра не запустила набег {_state.Event}.");
                Finish(sign, Outcome.Disrupted);
                return;
            }

            // Persisting Running tells Restore to expect a game event. The per-run maps are
            // cleared so data from an earlier run does not leak into this one.
            _state.Stage = Stage.Running;
            _state.StartedAt = World.Now;
            _duration = started.m_duration;
            // Stays 0 until TickRunning reads the event's m_time.
            _lastTime = 0;
            _emptySince = -1;
            LastCharacter.Clear();
            PeerPlayer.Clear();
            Names.Clear();
            Save(sign);
            Show(sign, Texts.Running(title));
            if (sign == null) World.MessageNear(Pos, 96f, Texts.Running(title));

            Plugin.Log.LogInfo($"Зов набега: набег {_state.Event} начался у {Pos}, длительность {started.m_duration:0} с.");
        }

        // ---------------------------------------------------------------- фаза набега

        private static void TickRunning(ZDO sign)
        {
            RandomEvent current = RandEventSystem.instance.GetCurrentRandomEvent();
            if (current == null || current.m_name != _state.Event)
            {
                // Набег закончился или его сменил другой.
                Finish(sign, current == null ? RaidOutcome.OnEventGone(_lastTime, _duration) : Outcome.Disrupted);
                return;
            }
            // Stored on every tick because the event's time can no longer be read once the event
            // is gone.
            _lastTime = current.m_time;

            List<World.PlayerInfo> players = World.Players();
            bool changed = false;
            bool anyNear = false;

            foreach (World.PlayerInfo p in players)
            {
                if (p.PlayerId == 0) continue; // персонаж без айди игрока не учитывается

                // A player is near when their horizontal distance to the event's centre is below
                // the event's range.
                bool near = World.DistanceXZ(p.Pos, current.m_pos) < current.m_eventRange;
                anyNear |= near;

                if (near || _state.Participants.Contains(p.PlayerId)) // имена — для летописи
                    Names[p.PlayerId] = p.Peer.m_playerName;

                // Participants.Add returns false for someone already recorded, so only a new
                // joiner sets changed and is logged.
                if (!near || !_state.Participants.Add(p.PlayerId)) continue;

                changed = true;
                Plugin.Log.LogInfo($"Зов набега: участник {p.PlayerId} ({p.Peer.m_playerName}).");
            }

            // Айди игрока берём только с персонажа, у которого он записан; иначе остаётся прежний.
            var peerUids = new HashSet<long>();
            // Deaths are detected per peer: a participant whose character ZDO id changes is taken
            // to have died.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                peerUids.Add(peer.m_uid);

                World.PlayerInfo info = players.FirstOrDefault(p => p.Peer?.m_uid == peer.m_uid);
                if (info.Peer != null && info.PlayerId != 0) PeerPlayer[peer.m_uid] = info.PlayerId;

                // Peers with no known player id, or whose player is not a participant, are skipped
                // before the character check.
                if (!PeerPlayer.TryGetValue(peer.m_uid, out long byPeer) || !_state.Participants.Contains(byPeer))
                    continue;

                // The first character seen for a peer is only stored. A later different id marks a
                // death, and Dead.Add returning false keeps a repeated death from logging twice.
                if (LastCharacter.TryGetValue(peer.m_uid, out ZDOID prev)
                    && !prev.IsNone()
                    && prev != peer.m_characterID
                    && _state.Dead.Add(byPeer))
                {
                    // персонаж сменился — игрок погиб
                    changed = true;
                    Plugin.Log.LogInfo($"Зов набега: участник {byPeer} погиб — без награды.");
                }

                LastCharacter[peer.m_uid] = peer.m_characterID;
            }
            // Peers no longer connected are dropped from both maps. ToList is needed because a
            // dictionary cannot be changed while its keys are being enumerated.
            foreach (long gone in LastCharacter.Keys.Where(uid => !peerUids.Contains(uid)).ToList())
            {
                LastCharacter.Remove(gone);
                PeerPlayer.Remove(gone);
            }

            // The ZDO is rewritten only when participants or deaths changed, not on every tick.
            if (changed) Save(sign);

            double now = World.Now;
            // -1 while anyone is near. Otherwise it holds the first moment nobody was near and
            // keeps that value until someone returns.
            _emptySince = anyNear ? -1 : _emptySince < 0 ? now : _emptySince;

            // The configured minutes are converted to seconds, so 5 minutes becomes a 300 s limit
            // for RaidOutcome.IsAbandoned.
            if (RaidOutcome.IsAbandoned(_emptySince, now, Plugin.AbandonMinutes.Value * 60.0))
            {
                // The game's event is reset first, so the raid does not carry on after the attempt
                // is marked abandoned.
                RandEventSystem.instance.ResetRandomEvent();
                Finish(sign, Outcome.Abandoned);
            }
        }

        // ---------------------------------------------------------------- итог и награды

        private static void Finish(ZDO sign, Outcome outcome)
        {
            // The finally block clears the attempt even if rewards, saving, messaging or logging
            // throw.
            try
            {
                string title = Texts.Title(_state.Event);
                _state.Stage = Stage.Done;
                _state.DoneAt = World.Now;
                _state.Result = outcome;

                // Winners exist only on Victory and are computed by RaidOutcome.Winners from
                // participants and the dead.
                var winners = outcome == Outcome.Victory ? RaidOutcome.Winners(_state.Participants, _state.Dead) : new List<long>();
                // Players already rewarded are skipped. Each gift has its own try so that one
                // failure does not block the others, and a failed gift leaves the player out of
                // Rewarded.
                foreach (long playerId in winners.Where(id => !_state.Rewarded.Contains(id)))
                {
                    try
                    {
                        if (Rewards.Give(_sign, _state, playerId)) _state.Rewarded.Add(playerId);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"Зов набега: ошибка выдачи награды игроку {playerId}: {ex}");
                    }
                }

                // Saved after rewards so that Rewarded is stored together with the Done stage.
                Save(sign);
                Show(sign, Texts.Result(outcome, title));

                // Only participants who are online get a message, tailored by whether they won and
                // whether they were rewarded.
                var onlineParticipants = World.Players().Where(p => _state.Participants.Contains(p.PlayerId)).ToList();
                foreach (World.PlayerInfo p in onlineParticipants)
                {
                    World.Message(p.Peer.m_uid, Texts.ResultMessage(outcome, title,
                        winners.Contains(p.PlayerId), _state.Rewarded.Contains(p.PlayerId)));
                }

                Plugin.Log.LogInfo($"Зов набега: итог {_state.Event} — {outcome}; участники {string.Join(", ", _state.Participants)}; "
                                   + $"погибли {string.Join(", ", _state.Dead)}; награждены {string.Join(", ", _state.Rewarded)}.");

                // The chronicle lists the winners on Victory and every participant otherwise.
                WriteChronicle(outcome, outcome == Outcome.Victory ? winners : _state.Participants.ToList());
            }
            finally
            {
                Clear();
            }
        }

        private static void WriteChronicle(Outcome outcome, List<long> players)
        {
            try
            {
                // The file is chosen from the config folder and the world name. Names never seen
                // get an empty string, and a failure is logged, not thrown, so Finish goes on to
                // Clear.
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), new ChronicleEntry
                {
                    Time = World.Now,
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "raid",
                    Id = _state.Event,
                    Result = outcome == Outcome.Victory ? "victory"
                             : outcome == Outcome.Abandoned ? "abandoned" : "disrupted",
                    Players = players.Select(id => new ChroniclePlayer(id, Names.TryGetValue(id, out string name) ? name : "")).ToList(),
                });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Зов набега: ошибка записи в летопись: {ex}");
            }
        }

        /// <summary>
        /// Names is kept here because WriteChronicle runs before Clear. TickCountdown empties it at
        /// the next start, and Begin and Restore reset the display and absence fields.
        /// </summary>
        private static void Clear()
        {
            _state = null;
            _sign = ZDOID.None;
            LastCharacter.Clear();
            PeerPlayer.Clear();
            ActiveFile.Set(ZDOID.None);
        }

        // ---------------------------------------------------------------- поля

        private static AttemptState _state;
        /// <summary>
        /// None for attempts started by command, which have no sign.
        /// </summary>
        private static ZDOID _sign = ZDOID.None;

        /// <summary>
        /// Maps each peer uid to the character ZDO id last seen for it. A change in that id marks a
        /// death.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> LastCharacter = new();
        /// <summary>
        /// Maps each peer uid to the player id last read from its character.
        /// </summary>
        private static readonly Dictionary<long, long> PeerPlayer = new();
        /// <summary>
        /// Maps each player id to a display name, used for the chronicle.
        /// </summary>
        private static readonly Dictionary<long, string> Names = new();

        private static bool _waitLogged;
        /// <summary>
        /// The game event's m_time as of the last running tick.
        /// </summary>
        private static double _lastTime;
        private static double _duration;
        /// <summary>
        /// -1 while a player is near the event, otherwise the time since which none has been.
        /// </summary>
        private static double _emptySince = -1;
        /// <summary>
        /// -1 when no countdown value has been shown yet.
        /// </summary>
        private static int _lastShown = -1;
    }
}
