/*
 * Holds the inputs ObfStr needs: four 8-byte arrays that ObfStr.Seed joins into its 32-byte seed,
 * and one Base64 string per id. An item's position equals the ObfStr constant that names it, 0
 * through 22, so entries can't be reordered or removed without renumbering those constants.
 */
namespace KeyMouseMapper.Services;

internal static class ObfStrData
{
    /// <summary>
    /// Seed copies part 1 to bytes 0–7 up through part 4 to bytes 24–31; changing any byte changes
    /// every decoded string.
    /// </summary>
    internal static readonly byte[] SeedPart1 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    internal static readonly byte[] SeedPart2 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    internal static readonly byte[] SeedPart3 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    internal static readonly byte[] SeedPart4 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Each entry decodes correctly only with the keystream of its own index, so moving it to
    /// another slot gives wrong bytes, not another item's text.
    /// </summary>
    internal static readonly string[] Items = new string[]
    {
        "0q08vEpSMOQXCpsAipgFjX3VJazW0iTANss8gz2GPG/jOVHKJIM=",
        "+tTu6L/O9KD+rQaPxwnkNCs=",
        "iIk3cVwCLL7zYomi/pcoFIxlP81RyoUmrqYrIu4O",
        "WKitAapWMvC8br0UEJlvMJdfjEkEsymSWt/S",
        "/QdZMH7vcbNqCrkG7uAb/fuR1kft3vHO",
        "m8qkDJ3wHCMRbxWnVRTjf0/cc/LwBXQpF1vC1xQkEKE=",
        "M/95p6jkzzJ2GaUfds+TOiO72IrJVZVgfg==",
        "67y+D8l34gRwkesIlb/+ER0EudxeYj7ET/o=",
        "CcDnyZiYecO9z4okyJu8vnZgot4qK34=",
        "tZ7b2MZeW1G7omup5qde17QVlpg=",
        "iwV7zcT15+ZGkjkOF36HFG4ttrOj+pxJ3HsuTA==",
        "avJBtyGnmJ8MZTfyO6QRXLLaxilrQoc0UxuE",
        "HS7ffLFZ1R0ZI+5FpWLyrGdT3IzRsyj+ZD0tnwZR",
        "da3HhDbAPQHvIQ/mmoexLBD7Wma2wVy7cnWN",
        "Cp1gFCjLAtjz1/+AsChqLhEX",
        "mzawLJ8=",
        "hX0D2CxKoA==",
        "GzpG6rWP9lqoSfAyOAAHaQz5NmWrfg5zJAVeoTUp2WI=",
        "vQTOnnCyMlLUbZiVicYJHuxQonp/BR6A",
        "XHLE27AADeP6tFVU1hmNVGQISikLBcq8VTM=",
        "dNmxiQ2Fw5JOKKG99aUPHbV2wdgITw==",
        "OuMobOUrIkXudbYZY9EX0Sn/4Rvz1MQw",
        "KYidix63+RUGgDxJL20uiTrkYeg8lg=="
    };
}
