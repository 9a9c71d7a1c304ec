using System;
using JetBrains.Annotations;

namespace Melvezo
{

    /// <summary>
    /// FSM 이벤트 핸들러로 등록되도록 추가 매개변수를 설정할 수 있는 어트리뷰트
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    [MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class FSMAttribute : Attribute
    {
        /// <summary>
        /// 제약할 상태.
        /// </summary>
        public object State;

        /// <summary>
        /// 모든 상태에서 처리할지
        /// </summary>
        public bool ForAllState;

        /// <summary>
        /// With no state given, the sample relies on the method name to choose the state.
        /// </summary>
        public FSMAttribute() { }
        public FSMAttribute(object state) { State = state; }
    }

    /// <summary>
    /// FSM 부품으로 등록되는 필드에 붙이는 어트리뷰트
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    [MeansImplicitUse(ImplicitUseKindFlags.Access | ImplicitUseKindFlags.Assign)]
    public class FSMPartAttribute : PartAttribute
    {
        /// <summary>
        /// A null filter is passed to PartAttribute.
        /// </summary>
        public FSMPartAttribute() : this(null) { }
        public FSMPartAttribute(object filter) : base(filter) { }
    }

}
