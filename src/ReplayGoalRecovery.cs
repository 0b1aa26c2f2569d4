/*
 * Repairs a loaded replay in place. EnsureGoalEvents walks consecutive frames and, for each rise
 * in a team's score with no Goal event for that team within 2 seconds, appends a built Goal event
 * and then re-sorts all events by time. Each built goal takes its host id and position from the
 * nearest GoalExplosion event within 2.5 seconds, and takes the ball entity in that frame closest
 * to that position. RecoverFinalScore sets the final scores from the frame with the highest
 * combined score.
 */
using System;
using Il2Cpp;
using UnityEngine;

namespace BeetleballReplayMod
{
    internal static class ReplayGoalRecovery
    {
        private const float NativeGoalMatchWindow = 2f;
        private const float GoalExplosionMatchWindow = 2.5f;

        public static int EnsureGoalEvents(ReplayData data)
        {
            // With fewer than two frames there is no pair of frames to compare, so it returns 0
            // and leaves Events untouched.
            if (data == null || data.Frames.Count < 2)
                return 0;

            int recovered = 0;
            // These hold the previous frame's score, so each rise is compared against the frame
            // just before it.
            int previousBlue = data.Frames[0].BlueScore;
            int previousRed = data.Frames[0].RedScore;

            for (int i = 1; i < data.Frames.Count; i++)
            {
                var frame = data.Frames[i];
                // A jump of any size between two frames adds only one event, so a rise from 1 to 3
                // yields one goal. Built goals go into Events at once, so a later rise for the
                // same team within 2 seconds counts as already covered.
                if (frame.BlueScore > previousBlue && !HasNearbyGoal(data, frame.Time, TeamType.Blue))
                {
                    data.Events.Add(CreateRecoveredGoal(data, frame, TeamType.Blue));
                    recovered++;
                }

                if (frame.RedScore > previousRed && !HasNearbyGoal(data, frame.Time, TeamType.Red))
                {
                    data.Events.Add(CreateRecoveredGoal(data, frame, TeamType.Red));
                    recovered++;
                }

                previousBlue = frame.BlueScore;
                previousRed = frame.RedScore;
            }

            // Add appends at the end, so a sort by Time is needed only when something was added.
            if (recovered > 0)
                data.Events.Sort(static (a, b) => a.Time.CompareTo(b.Time));
            return recovered;
        }

        public static void RecoverFinalScore(ReplayData data)
        {
            if (data == null || data.Frames.Count == 0)
                return;

            // The highest combined score wins, and because equal sums do not skip, the latest such
            // frame wins a tie. For frames (1,0), (1,1), (2,0) the sums are 1, 2, 2, so the final
            // score is 2 to 0.
            int blue = data.Frames[0].BlueScore;
            int red = data.Frames[0].RedScore;
            int scoreSum = blue + red;
            for (int i = 1; i < data.Frames.Count; i++)
            {
                var frame = data.Frames[i];
                int frameSum = frame.BlueScore + frame.RedScore;
                if (frameSum < scoreSum)
                    continue;
                blue = frame.BlueScore;
                red = frame.RedScore;
                scoreSum = frameSum;
            }

            data.FinalBlueScore = blue;
            data.FinalRedScore = red;
        }

        private static bool HasNearbyGoal(ReplayData data, float time, TeamType team)
        {
            for (int i = 0; i < data.Events.Count; i++)
            {
                var evt = data.Events[i];
                // Int0 holds the scoring team, the same field CreateRecoveredGoal fills.
                if (evt.Kind == ReplayEventKind.Goal && evt.Int0 == (int)team &&
                    Mathf.Abs(evt.Time - time) <= NativeGoalMatchWindow)
                    return true;
            }
            return false;
        }

        private static ReplayEvent CreateRecoveredGoal(ReplayData data, ReplayFrame frame, TeamType team)
        {
            var explosion = FindNearestGoalExplosion(data, frame.Time);
            ulong hostId = 0UL;
            Vector3 position = Vector3.zero;
            if (explosion != null)
            {
                // The explosion stores one id per team: ULong0 is read for Blue and ULong1 for
                // Red.
                hostId = team == TeamType.Blue ? explosion.ULong0 : explosion.ULong1;
                position = explosion.Position;
            }

            return new ReplayEvent
            {
                Time = frame.Time,
                Kind = ReplayEventKind.Goal,
                ReplayEntityId = explosion != null ? FindClosestBall(data, frame, position) : -1,
                Int0 = (int)team,
                Int1 = (int)MatchStateController.GetOppositeTeam(team),
                ULong0 = hostId,
                Position = position
            };
        }

        private static ReplayEvent FindNearestGoalExplosion(ReplayData data, float time)
        {
            ReplayEvent best = null;
            // Starting at the window limit drops every explosion more than 2.5 seconds away. The
            // check uses > rather than >=, so on equal distance the later event in the list wins.
            float bestDelta = GoalExplosionMatchWindow;
            for (int i = 0; i < data.Events.Count; i++)
            {
                var evt = data.Events[i];
                if (evt.Kind != ReplayEventKind.GoalExplosion)
                    continue;
                float delta = Mathf.Abs(evt.Time - time);
                if (delta > bestDelta)
                    continue;
                best = evt;
                bestDelta = delta;
            }
            return best;
        }

        private static int FindClosestBall(ReplayData data, ReplayFrame frame, Vector3 position)
        {
            int bestId = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < frame.Entities.Count; i++)
            {
                var state = frame.Entities[i];
                if (!IsBall(data, state.ReplayId))
                    continue;
                // Squared distance orders the same as true distance and needs no square root.
                float distance = (state.Position - (ReplayVector3)position).sqrMagnitude;
                // The check uses >=, so the first ball found wins a tie. If the frame has no ball,
                // the result stays -1.
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                bestId = state.ReplayId;
            }
            return bestId;
        }

        /// <summary>
        /// Finds the first descriptor with this id. An id with no descriptor counts as not a ball.
        /// </summary>
        private static bool IsBall(ReplayData data, int replayId)
        {
            for (int i = 0; i < data.Entities.Count; i++)
            {
                var entity = data.Entities[i];
                if (entity.ReplayId == replayId)
                    return entity.Kind == ReplayEntityKind.Ball;
            }
            return false;
        }
    }
}
