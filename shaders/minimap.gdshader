// Minimap: the baked map under the explored-area fog, with markers (plainest form).
shader_type canvas_item;

uniform sampler2D map_tex : source_color;
uniform sampler2D fog_tex;
uniform vec2 world_min = vec2(-160.0, -300.0);
uniform vec2 world_size = vec2(320.0, 600.0);
uniform vec2 home_xz;
uniform vec2 summit_xz;
uniform vec2 pig_xz;
uniform float yaw = 0.0;
uniform float arrow_angle = 0.0;
uniform vec4 tint : source_color = vec4(1.0);
uniform vec2 rosie_xz;
uniform float rosie_alpha = 1.0;
uniform vec2 mud_xz[12];
uniform int mud_count = 0;
uniform vec2 cross_xz[4];
uniform int cross_count = 0;

void fragment() {
	vec3 map = texture(map_tex, UV).rgb;
	float seen = texture(fog_tex, UV).r;
	COLOR = vec4(mix(map * 0.3, map, seen) * tint.rgb, 1.0);
}
