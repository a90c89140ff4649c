/*
 * Wraps one STA worker thread that is fed from a blocking queue. Queue adds a message and returns.
 * Process stamps an increasing Id on the message, queues it, then polls a concurrent dictionary
 * until OnProcessing stores the result under that Id. A message with no Id but with UserData goes
 * to the delegate instead. Stop clears GoOn and queues an empty message, which Next turns into
 * null, then joins the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;


namespace VALSANO {
	public class Thread {
		public interface IDelegate {
			void OnMessageProcessed(object sender, Message msg);
		}
		private IDelegate Delegate;
		public int Processing;
		public System.Threading.Thread worker;
		public bool GoOn = true;
		private int count;

		// Queue for parallel incoming messages
		private BlockingCollection<Message> queue = new BlockingCollection<Message>();
		// Queue for parallel outgoing results
		private ConcurrentDictionary<int, Message> processed = new ConcurrentDictionary<int, Message>();


		public Thread() {
		}
		public Thread(Action callback, string name = "") {
			Init(callback);
			if (name.Length > 0) {
				worker.Name = name;
			}
		}
		~Thread() {
			Stop();
		}

		public void Init(Action callback) {
			Stop();
			worker = new System.Threading.Thread(callback.Invoke);
			worker.SetApartmentState(System.Threading.ApartmentState.STA); // For clipboard functions to work
		}
		public void Stop() {
			if ((worker != null) && worker.IsAlive) {
				RequestStop();

				worker.Join();
				worker = null;
			}
		}
		private void RequestStop() {
			GoOn = false;
			Queue(new Message());
		}
		/// <summary>
		/// On the first call this starts the worker. It returns only after the worker has handed a
		/// SyncMessage back through OnProcessing.
		/// </summary>
		public void Sync() {
			if (!worker.IsAlive) {
				worker.Start();
				while (!worker.IsAlive)
					; // Spin lock
			}
			Process(new SyncMessage());
		}
		public void Wait() {
			while (HasNext()) {
				System.Threading.Thread.Sleep(10);
			}
		}
		public void SetDelegate(IDelegate obj) {
			Delegate = obj;
		}

		// Asynchronous queueing, for UI thread
		public void Queue(Message msg) {
			queue.Add(msg);
		}
		// Synchronous queueing with delegate invocation, for socket
		public Message Process(Message msg) {
			// Ids start at 1, so an Id of 0 means the message was only queued.
			msg.Id = ++count;
			Processing++;
			Queue(msg);
			// This polls every 100 ms and returns only once OnProcessing has stored a message
			// under this Id.
			while (!processed.ContainsKey(msg.Id)) {
				System.Threading.Thread.Sleep(100);
			}
			processed.TryRemove(msg.Id, out msg);
			Processing--;
			return msg;
		}
		public void OnProcessing(Message msg) {
			if (msg.Id > 0) {
				// A later message with the same Id replaces any earlier entry.
				processed.AddOrUpdate(msg.Id, msg, (key, oldValue) => msg);
			} else if ((msg.UserData != null) && (Delegate != null)) {
				Delegate.OnMessageProcessed(this, msg);
			}
		}

		public bool HasNext() {
			return queue.Count > 0;
		}
		public Message Next() {
			Message msg = queue.Take();
			return (msg.IsValid()) ? msg : null;
		}
	}
}
