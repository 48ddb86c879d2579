/*
 * Logger names this component passes to the FSLogging extension methods.
 */
namespace ImageRecognition
{
   public enum Logger
   {
      Controller,
      Initialization
   }
}
