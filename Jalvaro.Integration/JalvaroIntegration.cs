/*
 * Wraps one CommManager per interface id and tracks message traffic through counters. QueueMsg
 * passes a message to the manager, and only when the manager accepts it does it raise the pending
 * count for a person add/change or delete. TransmitDataEventHandler lowers that count when the
 * manager reports the same function as transmitted. Acknowledgements that reach
 * ImportStatusEventHandler with a zero error code raise the completed counts, and
 * CommResponseEventHandler sorts response checks into ComErrorCount or ErrorCount. IsRunning
 * changes only when the Start or Stop task finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvaro.Integration
{
    public class JalvaroIntegration
    {
        public int InterfaceId { get; set; }

        public CommManager Manager;

        /// <summary>
        /// Incremented by QueueMsg and decremented by TransmitDataEventHandler, which run on
        /// different threads, so the pending counters change through Interlocked.
        /// </summary>
        public volatile int PendingAddChange;
        public volatile int PendingDeletes;
        public volatile int CompletedAdds;
        public volatile int CompletedDeletes;
        public volatile int ErrorCount;
        public volatile int ComErrorCount;

        public bool IsRunning { get; set; }

        /// <summary>
        /// The three handlers are attached once, when the object is built, so the counters receive
        /// every event the manager raises from then on, including events raised during Start.
        /// </summary>
        public JalvaroIntegration(int intId)
        {
            InterfaceId = intId;
            Manager = new CommManager(intId);
            Manager.CommResponseEventHandler += new EventHandler<CommResponseArgs>(CommResponseEventHandler);
            Manager.TransmitDataEventHandler += new EventHandler<TransmitDataArgs>(TransmitDataEventHandler);
            Manager.ImportStatusEventHandler += new EventHandler<SchImportStatusArgs>(ImportStatusEventHandler);
        }

        private void ImportStatusEventHandler(object sender, SchImportStatusArgs e)
        {            
            // A non-zero ErrCode leaves every counter unchanged, so a failed acknowledgement is
            // not counted anywhere in this class.
            if (e.ErrCode == 0)
            {
                // CommandNo is cast to SchFunctionTypes. For example, 3 maps to
                // ChangeInsertPersonAck and 5 maps to DeletePersonAck, and these are the only two
                // values that change a counter.
                switch ((SchFunctionTypes)e.CommandNo)
                {
                    case SchFunctionTypes.ImAliveAck:
                        break;
                    case SchFunctionTypes.ChangeInsertPersonDeprecated:
                        break;
                    case SchFunctionTypes.ChangeInsertPersonAck:
                        CompletedAdds++;
                        break;
                    case SchFunctionTypes.DeletePersonDeprecated:
                        break;
                    case SchFunctionTypes.DeletePersonAck:
                        CompletedDeletes++;
                        break;
                    default:
                        break;                            
                }
            }
        }

        private void TransmitDataEventHandler(object sender, TransmitDataArgs e)
        {
            // Only ChangeInsertPerson (6) and DeletePerson (8) move a counter. Each transmission
            // undoes one increment made in QueueMsg, so a pending count holds messages accepted
            // but not yet reported as sent.
            switch (e.MessageFunc)
            {
                case SchFunctionTypes.ChangeInsertPerson:
                    Interlocked.Decrement(ref PendingAddChange);
                    break;

                case SchFunctionTypes.DeletePerson:
                    Interlocked.Decrement(ref PendingDeletes);
                    break;
            }
        }

        private void CommResponseEventHandler(object sender, CommResponseArgs e)
        {
            switch (e.ResponseType)
            {
                case CommResponse.InvalidHeader:
                case CommResponse.InvalidMessage:
                case CommResponse.InvalidId:
                    ComErrorCount++;
                    break;
                case CommResponse.ValidMessage:
                    ErrorCount++;
                    break;
            }
        }

        ~JalvaroIntegration()
        {
  
        }

        /// <summary>
        /// IsRunning becomes true only after BeginCommunications completes; an exception from it
        /// ends the returned task.
        /// </summary>
        public async Task Start()
        {
            await Manager.BeginCommunications();
            IsRunning = true;
        }

        /// <summary>
        /// IsRunning turns false only after EndCommunications completes. If EndCommunications
        /// throws, the returned task faults and IsRunning keeps its old value.
        /// </summary>
        public async Task Stop()
        {
            await Manager.EndCommunications();
            IsRunning = false;
        }

        public void QueueMsg(JalvaroMessage msg)
        {
            // Counters move only when Manager.QueueMsg returns true, so a rejected message never
            // leaves a pending count behind.
            if (Manager.QueueMsg(msg))
            {
                // FunctionType is stored as an int. For example, a message built with DeletePerson
                // holds 8 and raises PendingDeletes, while a heartbeat (0) changes no counter.
                switch ((SchFunctionTypes)msg.FunctionType)
                {
                    case SchFunctionTypes.ChangeInsertPerson:
                        Interlocked.Increment(ref PendingAddChange);
                        break;
                    case SchFunctionTypes.DeletePerson:
                        Interlocked.Increment(ref PendingDeletes);
                        break;
                }
            }
        }
    }
}
