/*
 * Declares shared enumerations, each backed by byte so every value fits in one byte, with members
 * numbered from zero in declaration order.
 */
namespace LorlaRia
{
    /// <summary>
    /// Lobby is 0, so a default Phase value is Lobby.
    /// </summary>
    public enum Phase : byte { Lobby, Night, Recap, GameOver, Shop, Victory }
    public enum Evidence : byte { EMF, Frio, Escrita, Gravador, Pegadas, Orbes }
    /// <summary>
    /// None is 0, so a KitTool left unset defaults to None.
    /// </summary>
    public enum KitTool : byte { None, EMF, Termometro, Gravador, UV, Camera }
    public enum EntityType : byte { Poltergeist, Banshee, Sombra, Eco, Faminto, Apagador, Possessor, Viuva }
    public enum NightMod : byte { Nenhum, LuaCheia, Tempestade, Silenciosa, Apagao, Banquete, Neblina }
    public enum ToolId : byte { LanternaForte, Sal, PeDeCabra, Camera, Carrinho, Bateria, Sino, Chave }

    public enum MonsterKind : byte
    {
        Dama, Armadura, Mordomo, Lobisomem, Ghoul, Bruxa, Aldric, Demonio
    }

    public enum RelicSize : byte { P, M, G, Enorme }

    public enum VoiceEvt : byte { Brincar, Espelho, Proibida, NomeMonstro, Pergunta }

    public enum Difficulty : byte { Amador, Profissional, Pesadelo }

    /// <summary>
    /// Values follow declaration order, such as Chase = 3, so reordering members changes their
    /// numbers.
    /// </summary>
    public enum MState : byte { Dormant, Wander, Investigate, Chase, Windup, Retreat, Stunned, Emerging }
}
