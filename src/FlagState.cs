/// <summary>
/// Holds one boolean that only the constructor sets; WithValue returns this same instance when the
/// value already matches and a new FlagState otherwise.
/// </summary>
internal class FlagState
{
    private bool value;
    public FlagState(bool value)
    {
        this.Value = value;
    }
    public bool Value
    {
        get
        {
            return this.value;
        }
        private set
        {
            this.value = value;
        }
    }
    public FlagState WithValue(bool value)
    {
        if (this.Value != value)
        {
            return new FlagState(value);
        }
        return this;
    }
}
