/*
 * ULA built by Spectrum48; it adds nothing to the Ula base class.
 */
namespace Emulation.Computers.ZxSpectrum
{
    public class Ula48 : Ula
    {
 
    }
}
