/*
 * Sent records a move order, Error on its sequence schedules a retry, and Take, polled with the
 * current time, hands the goal back once backoff passes so the caller can resend with retry set.
 */
using UnityEngine;
namespace Quarador.Town {
    // Retries a movement order while the server answers "busy", with a deadline and growing backoff.
    public sealed class TownBusyMoveIntent {
        const float LifetimeSeconds=5f, BackoffSeconds=0.25f; const int MaxRetries=3;
        float expiresAt;
        public bool Active{get;private set;}
        public bool Pending{get;private set;}
        public int Sequence{get;private set;}
        public int Retries{get;private set;}
        public Vector2Int Goal{get;private set;}
        public float RetryAt{get;private set;}

        public void Sent(int sequence,Vector2Int goal,float now,bool retry){
            // A fresh order resets the count and deadline, while retries keep the original
            // five-second window.
            if(!retry){Retries=0;expiresAt=now+LifetimeSeconds;}
            Active=true;Pending=false;Sequence=sequence;Goal=goal;
        }

        public bool Error(string code,int sequence,float now){
            if(!Active||sequence!=Sequence)return false;
            if(code!="busy"||now>expiresAt||Retries>=MaxRetries){Cancel();return false;}
            // The delay grows linearly: Retries 0, 1 and 2 give 0.25, 0.5 and 0.75 seconds, and a
            // fourth busy cancels.
            if(!Pending){Pending=true;RetryAt=now+BackoffSeconds*(Retries+1);}
            return true;
        }

        public bool Take(float now,out Vector2Int goal){
            goal=Goal;
            if(!Active||!Pending)return false;
            if(now>expiresAt){Cancel();return false;}
            if(now<RetryAt)return false;
            Pending=false;Retries++;
            return true;
        }

        public void Cancel(){Active=Pending=false;}
    }
}
