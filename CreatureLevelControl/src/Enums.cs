namespace CreatureLevelControl;

// None is 0 in each: the yaml parsers skip the zero value.
public enum Toggle
{
	Off = 0,
	On = 1,
}

public enum BossAffix
{
	None = 0,
	Reflective,
	Shielded,
	Mending,
	Summoner,
	Elementalist,
	Enraged,
	Twin,
	Sturdy,
}

public enum CreatureExtraEffect
{
	None = 0,
	Armored,
}

public enum CreatureInfusion
{
	None = 0,
	Fire,
	Frost,
	Poison,
	Lightning,
	Spirit,
	Chaos,
}
