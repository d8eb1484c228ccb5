// Block colours of Java and Bedrock worlds; later styles override earlier ones.
var STYLESHEET = {
    main: function (s) {
        // the ground is darker below sea level and lighter towards the mountains, along the 2D settings' altitudes
        s.Curve("elevation").Point(s.Altitude.Min, 0.7).Point(s.Altitude.Sea, 1).Point(s.Altitude.Mountain, 1.15).Point(s.Altitude.Max, 1.3);
        s.Style("*").Color("other").LightnessByElevation("elevation");
        s.Style("minecraft:stone, minecraft:smooth_stone, minecraft:stone_bricks").Color("stone");
        s.Style("minecraft:deepslate, minecraft:cobbled_deepslate, minecraft:tuff").Color("deepslate");
        s.Style("minecraft:granite").Color("granite");
        s.Style("minecraft:diorite").Color("diorite");
        s.Style("minecraft:andesite").Color("andesite");
        s.Style("minecraft:dirt, minecraft:coarse_dirt, minecraft:rooted_dirt, minecraft:farmland, minecraft:podzol, minecraft:dirt_path, minecraft:grass_path").Color("dirt");
        s.Style("minecraft:grass_block").Color("grass").UseBiomeGrassColor(true);
        s.Style("minecraft:short_grass, minecraft:tall_grass, minecraft:tallgrass, minecraft:fern, minecraft:large_fern").Color("grass").UseBiomeGrassColor(true);
        s.Style("minecraft:sand, minecraft:suspicious_sand").Color("sand");
        s.Style("minecraft:red_sand").Color("red_sand");
        s.Style("minecraft:gravel").Color("gravel");
        s.Style("minecraft:sandstone, minecraft:smooth_sandstone, minecraft:cut_sandstone").Color("sandstone");
        s.Style("minecraft:bedrock").Color("bedrock");
        s.Style("minecraft:clay").Color("clay");
        s.Style("minecraft:water, minecraft:flowing_water, minecraft:bubble_column").Color("water").UseBiomeWaterColor(true);
        s.Style("minecraft:lava, minecraft:flowing_lava, minecraft:magma_block").Color("lava");
        s.Style("minecraft:snow, minecraft:snow_block, minecraft:snow_layer, minecraft:powder_snow").Color("snow");
        s.Style("minecraft:ice, minecraft:frosted_ice").Color("ice");
        s.Style("minecraft:packed_ice, minecraft:blue_ice").Color("packed_ice");
        s.Style("*_log, *_wood, *_stem, minecraft:log, minecraft:log2").Color("log");
        s.Style("*_leaves, minecraft:leaves, minecraft:leaves2").Color("leaves").UseBiomeFoliageColor(true);
        s.Style("*_planks, minecraft:planks").Color("planks");
        s.Style("minecraft:cobblestone, minecraft:mossy_cobblestone").Color("cobblestone");
        s.Style("minecraft:coal_ore").Color("coal_ore");
        s.Style("minecraft:iron_ore").Color("iron_ore");
        s.Style("minecraft:gold_ore").Color("gold_ore");
        s.Style("minecraft:diamond_ore").Color("diamond_ore");
        s.Style("minecraft:redstone_ore, minecraft:lit_redstone_ore").Color("redstone_ore");
        s.Style("minecraft:emerald_ore").Color("emerald_ore");
        s.Style("minecraft:lapis_ore").Color("lapis_ore");
        s.Style("minecraft:copper_ore").Color("copper_ore");
        s.Style("minecraft:deepslate_*_ore").Color("deepslate");
        s.Style("minecraft:netherrack").Color("netherrack");
        s.Style("minecraft:end_stone").Color("end_stone");
        s.Style("minecraft:obsidian").Color("obsidian");
        s.Style("#flower").Color("flowers");
    }
};
