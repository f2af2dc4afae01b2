namespace Ixrodor
{
	/// <summary>
	/// ラムダ式デリゲート
	/// </summary>
	public delegate void Lambda();
}
