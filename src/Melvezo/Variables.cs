using System;

namespace Melvezo
{
	/// <summary>
	/// 관찰해야 할 Property, Variable 이 있을 때 사용하는 배리어블 컨테이너입니다.
	/// </summary>
	public class OptionVariable<T>
	{
		/// <summary>
		/// 일반 Variable 여서 Property 만으로는 확인하기 부족한 문제가 발생하여 만든 이벤트 슬롯입니다.
		/// 변경 시, 이벤트를 발생시키며, (이전 값, 현재 값) 을 전달합니다.
		/// </summary>
		public event Action<T, T> ValueChanged;

		T rawValue;

		/// <summary>
		/// 생성자.
		/// </summary>
		public OptionVariable()
		{
			this.rawValue = default(T);
		}

		/// <summary>
		/// 생성자.
		/// </summary>
		public OptionVariable(T value)
		{
			this.rawValue = value;
		}

		/// <summary>
		/// Box 내부에 있는 값에 접근할 수 있는 프로퍼티입니다.
		/// 값이 변경되면 ValueChanged 이벤트가 발생합니다.
		/// </summary>
		public T Value
		{
			get
			{
				return rawValue;
			}
			set
			{
				// Throws when the new value is a null reference; an equal value raises no event.
				if (!value.Equals(rawValue))
				{
					T old = rawValue;
					rawValue = value;

					if (ValueChanged != null)
						ValueChanged(old, rawValue);
				}
			}
		}

		/// <summary>
		/// Box 자체를 T 타입으로 (내부 값을) 변환할 수 있는 연산입니다.
		/// </summary>
		public static implicit operator T (OptionVariable<T> box)
		{
			return box.rawValue;
		}
	}

	/// <summary>
	/// 토글값을 가지고 토글 스위칭이 가능한 변수 입니다.
	/// </summary>
	public class OptionToggleVariable<T>
	{
		/// <summary>
		/// 일반 Variable 여서 Property 만으로는 확인하기 부족한 문제가 발생하여 만든 이벤트 슬롯입니다.
		/// 변경 시, 이벤트를 발생시키며, (이전 값, 현재 값) 을 전달합니다.
		/// </summary>
		public event Action<T, T> ValueChanged;

		/// <summary>
		/// Value holds no T of its own; it is TrueValue or FalseValue chosen by this flag.
		/// </summary>
		bool toggleValue = false;
		public T TrueValue;
		public T FalseValue;

		/// <summary>
		/// 생성자.
		/// </summary>
		public OptionToggleVariable(bool initial, T trueValue, T falseValue)
		{
			// Set before TrueValue and FalseValue are assigned; toggleValue starts false, so
			// ValueChanged has no subscriber yet when this runs.
			this.ToggleValue = initial;
			TrueValue = trueValue;
			FalseValue = falseValue;
		}

		/// <summary>
		/// 생성자.
		/// </summary>
		public OptionToggleVariable(T initial, T trueValue, T falseValue)
		{
			// Any initial value not equal to trueValue selects the false side.
			this.ToggleValue = initial.Equals(trueValue);	
			TrueValue = trueValue;
			FalseValue = falseValue;
		}

		/// <summary>
		/// true 또는 false 값을 가질 수 있도록 토글로 셋팅할 수 있는 인터페이스입니다.
		/// </summary>
		public bool ToggleValue
		{
			get
			{
				return toggleValue;
			}

			set
			{
				if (!toggleValue.Equals(value))
				{
					T oldValue = this.Value;
					toggleValue = value;

					if (ValueChanged != null)
						ValueChanged(oldValue, this.Value);
				}
			}
		}

		/// <summary>
		/// 값을 읽을 수 있는 인터페이스 입니다.
		/// </summary>
		public T Value
		{
			get
			{
				return (ToggleValue)
					? TrueValue
					: FalseValue;
			}
			// Any value other than TrueValue switches to false, even one matching neither side.
			set
			{
				ToggleValue = (TrueValue.Equals(value));
			}
		}

		/// <summary>
		/// 토글 스위칭을 할 수 있도록 합니다. true이면 false로, false이면 true로 바뀝니다.
		/// </summary>
		public bool Toggle()
		{
			ToggleValue = !ToggleValue;
			return toggleValue;
		}

		/// <summary>
		/// Box 자체를 T 타입으로 (내부 값을) 변환할 수 있는 연산입니다.
		/// </summary>
		public static implicit operator T(OptionToggleVariable<T> toggle)
		{
			return toggle.Value;
		}

		/// <summary>
		/// Box 자체를 bool 타입으로 (내부 값을) 변환할 수 있는 연산입니다.
		/// </summary>
		public static implicit operator bool(OptionToggleVariable<T> toggle)
		{
			return toggle.toggleValue;
		}
	}

	/// <summary>
	/// 최소값, 최대값의 범위를 가지고 Swith에 임의의 값을 대입하면 범위에 벗어나는 값은 제한되는 컨테이너 입니다.
	/// </summary>
	public class OptionRangeVariable<T> where T : IComparable<T>
	{
		public event Action<T, T> ValueChanged;

		private T rawValue;
		public T MinValue;
		public T MaxValue;

		public OptionRangeVariable(T minValue, T initialValue, T maxValue)
		{
			this.MinValue = minValue;
			this.rawValue = initialValue;
			this.MaxValue = maxValue;
		}

		public T Value
		{
			get
			{
				return rawValue;
			}

			set
			{
				T result = Clamp (value);

				if (!rawValue.Equals (result))
				{
					T old = rawValue;
					rawValue = result;

					if (ValueChanged != null)
						ValueChanged (old, rawValue);
				}
			}
		}

		/// <summary>
		/// Bounds are inclusive; a value equal to either bound returns that bound, and MinValue
		/// wins if Min exceeds Max.
		/// </summary>
		public T Clamp(T value)
		{
			if (MinValue.CompareTo (value) >= 0)
				return MinValue;

			if (value.CompareTo (MaxValue) >= 0)
				return MaxValue;

			return value;
		}

		public static implicit operator T(OptionRangeVariable<T> variable)
		{
			return variable.rawValue;
		}
	}

	public class VariableBase
	{
	}

	/// <summary>
	/// Clamped observable value; ValueChanged fires only when the clamped result differs from the
	/// stored one.
	/// </summary>
	public class VariableBase<T> : VariableBase where T : IComparable
	{
		public T MinValue;
		public T MaxValue;

		protected T RawValue;
		event Action<T, T> valueChanged;

		public event Action<T, T> ValueChanged
		{
			add
			{
				valueChanged += value;
			}

			remove
			{
				valueChanged -= value;
			}
		}

		/// <summary>
		/// Leaves bounds and value at default(T), so an unset T must accept Clamp against those
		/// defaults.
		/// </summary>
		protected VariableBase()
		{
		}

		protected VariableBase(T minValue, T initialValue, T maxValue)
		{
			MinValue = minValue;
			RawValue = initialValue;
			MaxValue = maxValue;
		}

		public T Value
		{
			get
			{
				return RawValue;
			}

			set
			{
				T temp = Clamp(value);

				if (!RawValue.Equals(temp))
				{
					var old = RawValue;
					RawValue = temp;

					if (valueChanged != null)
						valueChanged(old, RawValue);
				}
			}
		}

		public virtual T Clamp(T value)
		{
			if(MinValue.CompareTo(value) > 0)
				return MinValue;

			if(value.CompareTo(MaxValue) > 0)
				return MaxValue;

			return value;
		}

		/// <summary>
		/// Lets subclasses raise the event after writing RawValue directly, which bypasses Clamp
		/// and the equality check.
		/// </summary>
		protected void InvokeValueChanged(T oldValue, T newValue)
		{
			if(valueChanged != null)
			{
				valueChanged (oldValue, newValue);
			}
		}

		public static implicit operator T(VariableBase<T> variable)
		{
			return variable.RawValue;
		}
	}

	public class BoolVariable : VariableBase<bool>
	{
		/// <summary>
		/// Range false..true covers every bool, so Clamp never changes the value.
		/// </summary>
		public BoolVariable() : base(false, false, true) {}
		public BoolVariable(bool initialValue) : base(false, initialValue, true) {}

		public bool Toggle()
		{
			Value = !Value;
			return Value;
		}
	}

	public class IntVariable : VariableBase<int>
	{
		public IntVariable() : base(int.MinValue, 0, int.MaxValue){}
		public IntVariable(int initialValue) : base(int.MinValue, initialValue, int.MaxValue) {}
		public IntVariable(int minValue, int initialValue, int maxValue) : base(minValue, initialValue, maxValue) {}
	}

	public class FloatVariable : VariableBase<float>
	{
		public FloatVariable() : base(float.MinValue, 0, float.MaxValue) { }
		public FloatVariable(float initialValue) : base(float.MinValue, initialValue, float.MaxValue) { }
		public FloatVariable(float minValue, float initialValue, float maxValue) : base(minValue, initialValue, maxValue) { }
	}

	public class EnumVariable<T> : VariableBase<T> where T : IComparable
	{
		public EnumVariable() {}
		/// <summary>
		/// Writes RawValue directly, so no event fires for the initial value.
		/// </summary>
		public EnumVariable(T value) { RawValue = value; }

		public Type EnumType()
		{
			return typeof (T);
		}

		/// <summary>
		/// Enums skip range checks; MinValue and MaxValue are ignored.
		/// </summary>
		public override T Clamp(T value)
		{
			return value;
		}
	}
}
