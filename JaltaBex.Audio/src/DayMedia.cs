namespace JaltaBex.Audio;

/// <summary>O que um dia do calendário de mídia tem gravado: nada, parte, o dia inteiro, ou ainda não chegou.</summary>
public enum DayMedia { Missing = 0, Partial = 1, Full = 2, Future = 3 }
