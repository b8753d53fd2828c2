namespace talraRel.Android
{
	/// <summary>
	/// Told the new value when a spinner's selection changes.
	/// </summary>
	public interface ISpinnerValueChangedCallback<T>
	{
		void OnSpinnerValueChanged(T newValue);
	}
}
