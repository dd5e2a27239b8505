// DialogHero.cs and Setup.cs import this namespace; nothing else lives in it.
namespace PetsMacro { }
