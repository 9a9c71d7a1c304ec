/*
 * Wraps a Func<T, IEnumerator> and starts each returned enumerator as a Chore, with Desc.Scheme
 * deciding how a new message meets chores still running. The chores list tracks started chores for
 * the Single, SingleReboot and MultipleManaged families, while Multiple starts chores and keeps no
 * record of them.
 */
using Melvezo;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
	public class ChoreDispatchHandler<T> : DispatchHandlerBase where T : MessageCore {
		private Func<T, IEnumerator> handler;
		private List<Chore> chores = new List<Chore>();
		

		public ChoreDispatchHandler() {
			IsChore = true;
		}


		public override void Destroy() {
			if (chores.Count > 0) {
				// Only the Managed schemes cancel on destroy; for Single and SingleReboot the
				// tracked chores are dropped from the list but left running.
				if (Desc.Scheme == ChoreScheme.SingleManaged || Desc.Scheme == ChoreScheme.SingleRebootManaged || Desc.Scheme == ChoreScheme.MultipleManaged) {
					chores.CancelAll();
				}
				chores.Clear();
			}

			base.Destroy();
		}


		public override bool Handle(object msg) {
			Chore chore = chores.Count > 0 ? chores[0] : null;

			switch (Desc.Scheme) {
				case ChoreScheme.Single:
				case ChoreScheme.SingleManaged: {
					if (chore != null) {
						if (chore.IsExecuting) {
							// Single schemes ignore a new message while the previous chore is
							// still executing; a finished one is removed and replaced.
							return false;
						}
						else {
							chores.RemoveAt(0);
						}
					}
					chores.Add(Chore.Execute(handler(msg as T)));
				}
				break;

				case ChoreScheme.SingleReboot:
				case ChoreScheme.SingleRebootManaged: {
					if (chore != null) {
						if (chore.IsExecuting) {
							// Reboot schemes cancel a running chore so the newest message always
							// restarts the work.
							chore.Cancel();
						}
						chores.RemoveAt(0);
					}
					chores.Add(Chore.Execute(handler(msg as T)));
				}
				break;

				case ChoreScheme.Multiple: {
					Chore.Execute(handler(msg as T));
				}
				break;

				case ChoreScheme.MultipleManaged: {
					for (int i = 0; i < chores.Count; i++) {
						Chore c = chores[i];
						if (!c.IsExecuting) {
							// i-- makes the loop look at index i again after removal, so the
							// element that now sits there is not skipped.
							chores.SwitchingRemoveAt(i--);
						}
					}
					chores.Add(Chore.Execute(handler(msg as T)));
				}
				break;

				default:
				Debug.LogError("ChoreDispatchHandler.Handle(): Can't reach here: " + typeof(T).FullName);
				break;
			}
			// Every scheme returns false, including the one that ignores the message.
			return false;
		}


		public override string Dump() {
			return handler.Method.DumpString() + " / " + Desc.Priority + " / " + Desc.Scheme;
		}


		protected override bool SetHandler(object handler_) {
			handler = handler_ as Func<T, IEnumerator>;
			return handler != null;
		}


		protected override bool CompareHandler(object handler_) {
			return handler.Equals(handler_);
		}
	}
}
