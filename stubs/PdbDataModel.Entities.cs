// Stand-in for the entities of the maker's PdbDataModel library, written from this project's calls.
namespace PdbDataModel.Entities
{
	public class Region
	{
		public string GUID;
	}
}
