/*
 * Declares an empty class whose constructor does nothing and holds no state.
 */
namespace DataServer.Machine
{
    class HLC723GX
    {
        public HLC723GX()
        { 
        
        }
    }
}
