namespace CalveLor;

// Gegevens zoals EidReader ze teruggeeft; Program serialiseert ze met de standaardnamen.

/// <summary>Lezers en kaarten. <c>CardPresent</c> = er zit al een eID in.</summary>
public record EidStatus(string[] Readers, int CardsHeld, int EidCards, bool CardPresent, string? Error);

/// <summary>Inhoud van een eID: identiteit, adres en foto (JPEG).</summary>
public record EidData(EidIdentity Identity, EidAddress? Address, byte[]? Photo);

/// <summary>
/// Identiteitsbestand (EF 4031). The parameter order follows the call in EidReader.ParseIdentity.
/// </summary>
public record EidIdentity(
    string? NationalNumber, string? Surname, string? FirstNames, string? FirstLetterOfThirdGivenName,
    string? Gender, string? DateOfBirth, string? PlaceOfBirth, string? Nationality,
    string? NobleCondition, string? CardNumber, string? ChipNumber, string? CardValidFrom,
    string? CardValidUntil, string? IssuingMunicipality, string? DocumentType, string? SpecialStatus);

/// <summary>Adresbestand (EF 4033).</summary>
public record EidAddress(string? StreetAndNumber, string? ZipCode, string? Municipality);
