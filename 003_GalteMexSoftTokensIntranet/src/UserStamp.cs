/*
 * Pairs a user name with an integer time in public fields.
 */
namespace GalteMex.SoftTokens.Intranet {
	public class userStamp {
		public int time;
		public string user;

		public userStamp(int itime, string iuser) {
			this.time = itime;
			this.user = iuser;
		}
	}
}
