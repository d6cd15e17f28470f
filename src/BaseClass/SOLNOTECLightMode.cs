namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// What a light shows: a colour from H, S and I, or white at the colour temperature T.
	/// </summary>
	public enum SOLNOTECLightMode
	{
		hsv,
		cct
	}
}
