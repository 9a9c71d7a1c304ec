using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 도메인이 정리할 구성원 필드 표지. Members are cleaned up in reverse declaration order.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[JetBrains.Annotations.MeansImplicitUse(JetBrains.Annotations.ImplicitUseKindFlags.Access)]
	public class DomainSetupAttribute : Attribute {
		public DomainSetupAttribute() {
		}
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 한 장면(스테이지, 에디터 등)의 시스템 묶음.
	/// The domain is registered in BeginSetup, before its members are set up, so members can
	/// inject it while they set up. Cleanup runs OnCleanup first (members are still alive), then
	/// cleans up the [DomainSetup] members in reverse order. [Pulser] members are updated every
	/// frame by DomainModule while the domain is initialized.
	/// </summary>
	public abstract class Domain : EntityBase {
		protected Domain() {
		}

		public override void Cleanup() {
			if(!IsInitialized && !published) {
				return;
			}

			OnCleanup();
			CleanupMembers();
			Unpublish();
			IsInitialized = false;
		}

		/// <summary>
		/// [Pulser] 구성원을 갱신합니다. Does nothing while the domain is not initialized.
		/// </summary>
		public void Pulse() {
			if(!IsInitialized) {
				return;
			}

			var info = GetInfo(GetType());
			for(int i = 0; i < info.Pulsers.Count; ++i) {
				var value = info.Pulsers[i].GetValue(this);
				var entity = value as EntityBase;
				if(entity != null) {
					if(entity.IsInitialized) {
						entity.Update();
					}
					continue;
				}
				var updatable = value as IEntityUpdate;
				if(updatable != null) {
					updatable.Update();
				}
			}
		}

		//---------------------------------------------------------------------------------------
		protected override void BeginSetup() {
			Cleanup();
			EntitySystem.Inject(this);
			EntitySystem.Register(this);
			published = true;
		}

		protected override void EndSetup() {
			IsInitialized = true;
		}

		protected override void RevokeSetup() {
			OnCleanup();
			CleanupMembers();
			Unpublish();
			IsInitialized = false;
		}

		//---------------------------------------------------------------------------------------
		private void Unpublish() {
			if(!published) {
				return;
			}
			EntitySystem.Unregister(this);
			EntitySystem.Uninject(this);
			published = false;
		}

		private void CleanupMembers() {
			var info = GetInfo(GetType());
			for(int i = info.SetupMembers.Count - 1; 0 <= i; --i) {
				var member = info.SetupMembers[i].GetValue(this) as IEntityBase;
				if(member != null) {
					member.Cleanup();
				}
			}
		}

		//---------------------------------------------------------------------------------------
		private class DomainInfo {
			public List<MemberInfo> SetupMembers = new List<MemberInfo>();
			public List<MemberInfo> Pulsers = new List<MemberInfo>();
		}

		private static DomainInfo GetInfo(Type type) {
			var info = domainInfoes.GetOrDefault(type);
			if(info != null) {
				return info;
			}

			info = new DomainInfo();
			// Base classes first, each in declaration order.
			var types = new List<Type>();
			for(var t = type; t != null && t != typeof(Domain); t = t.BaseType) {
				types.Insert(0, t);
			}
			const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			foreach(var t in types) {
				foreach(var m in t.GetMembers(FLAGS)) {
					if(!(m is FieldInfo) && !(m is PropertyInfo)) {
						continue;
					}
					if(m.GetAttribute<DomainSetupAttribute>(false) != null) {
						info.SetupMembers.Add(m);
					}
					if(m.GetAttribute<PulserAttribute>(false) != null) {
						info.Pulsers.Add(m);
					}
				}
			}
			// Members come back from reflection in metadata order; sort by it to keep declaration
			// order for fields and properties alike.
			info.SetupMembers.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
			info.Pulsers.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));

			domainInfoes.Add(type, info);
			return info;
		}

		private bool published;
		private static Dictionary<Type, DomainInfo> domainInfoes = new Dictionary<Type, DomainInfo>();
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 도메인을 모듈로 등록합니다. Each Update pulses the domain; unregistering cleans it up.
	/// </summary>
	public class DomainModule<TDomain> : Module where TDomain : Domain {
		public TDomain Domain { get; set; }

		public override void Update() {
			if(Domain != null) {
				Domain.Pulse();
			}
		}

		public override void OnUnregistering() {
			if(Domain != null) {
				Domain.Cleanup();
			}
		}
	}
}
