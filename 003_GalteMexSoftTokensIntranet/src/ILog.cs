/*
 * Contract for a logger that takes a format string and its arguments.
 */
using System;

namespace GalteMex.SoftTokens.Intranet
{
	public interface ILog
	{
        void debug(string format, params Object[] parms);
	}
}
