/*
 * Abstract base of the dispatch handler wrappers, with a factory that picks the concrete wrapper
 * from the delegate's type and Desc.Scheme. Instances come from one shared static pool, and
 * Destroy clears the delegate, resets Desc and returns the instance to that pool, so nothing
 * should use an instance after Destroy.
 */
using Melvezo;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	public abstract class DispatchHandlerBase {
		public HandlerDesc Desc;


		public abstract bool Handle(object msg);
		public abstract string Dump();

		
		protected abstract bool SetHandler(object handler_);
		protected abstract bool CompareHandler(object handler_);


		protected DispatchHandlerBase() {
		}


		private static Pool pool = new Pool();


		/// <summary>
		/// 핸들러를 가지고 제법 이런 저런 일을 하는 객체를 반환합니다.
		/// </summary>
		/// <param name="handler">처리 루틴</param>
		/// <param name="desc">기타정보</param>
		/// <returns>DispatchHandlerBase를 상속한 객체</returns>
		public static DispatchHandlerBase Create<T>(object handler, HandlerDesc desc) where T : MessageCore {
			DispatchHandlerBase gen = null;

			// The Thread scheme accepts only Action delegates; a Func with this scheme gets no
			// wrapper and Create returns null.
			if (desc.Scheme == ChoreScheme.Thread) {
				if (handler is Action<T>) {
					gen = pool.Spawn<ThreadDispatchHandler<T>>();
				}
				else if (handler is Action<MessageCore>) {
					gen = pool.Spawn<ThreadDispatchHandler<MessageCore>>();
				}
			}
			else {
				if (handler is Action<T>) {
					gen = pool.Spawn<DispatchHandler<T>>();
				}
				else if (handler is Action<MessageCore>) {
					gen = pool.Spawn<DispatchHandler<MessageCore>>();
				}
				else if (handler is Func<T, bool>) {
					gen = pool.Spawn<ChainDispatchHandler<T>>();
				}
				else if (handler is Func<MessageCore, bool>) {
					gen = pool.Spawn<ChainDispatchHandler<MessageCore>>();
				}
				else if (handler is Func<T, IEnumerator>) {
					gen = pool.Spawn<ChoreDispatchHandler<T>>();
				}
				else if (handler is Func<MessageCore, IEnumerator>) {
					gen = pool.Spawn<ChoreDispatchHandler<MessageCore>>();
				}
			}

			// Any other delegate type, or a null handler, matches no branch and yields null.
			if (gen == null) return null;
			if (!gen.SetHandler(handler)) return null;

			// Desc is assigned only after the delegate has been accepted.
			gen.Desc = desc;
			return gen;
		}


		public bool IsChore { get; protected set; }


		public virtual void Destroy() {
			SetHandler(null);
			Desc = HandlerDesc.Default();
			pool.Despawn(this);
		}


		/// <summary>
		/// True only when the stored delegate equals the given one and the descriptors agree by
		/// TraitEquals.
		/// </summary>
		public bool Equals(object handler, HandlerDesc desc) {
			return CompareHandler(handler) && Desc.TraitEquals(desc);
		}
	}
}
