// Terrain: six texture layers blended by the vertex weights (plainest form).
shader_type spatial;

uniform sampler2D tex_grass : source_color;
uniform sampler2D tex_dirt : source_color;
uniform sampler2D tex_rock : source_color;
uniform sampler2D tex_pebbles : source_color;
uniform sampler2D tex_forest : source_color;
uniform sampler2D tex_forest_empty : source_color;
uniform sampler2D n_grass : hint_normal;
uniform sampler2D n_dirt : hint_normal;
uniform sampler2D n_rock : hint_normal;
uniform sampler2D n_pebbles : hint_normal;
uniform sampler2D n_forest : hint_normal;
uniform sampler2D n_forest_empty : hint_normal;
uniform sampler2D noise_tex;
uniform float summit_height = 100.0;
uniform sampler2D fade_pano_day : source_color;
uniform sampler2D fade_pano_golden : source_color;
uniform sampler2D fade_pano_night : source_color;
uniform vec3 fade_weights = vec3(1.0, 0.0, 0.0);
uniform vec3 fade_tint = vec3(1.0);
uniform float fade_start = 420.0;
uniform float fade_end = 1150.0;

void fragment() {
	vec2 uv = UV * 8.0;
	vec3 grass = texture(tex_grass, uv).rgb;
	vec3 dirt = texture(tex_dirt, uv).rgb;
	vec3 rock = texture(tex_rock, uv).rgb;
	ALBEDO = mix(mix(grass, dirt, COLOR.r), rock, clamp(1.0 - NORMAL.y, 0.0, 1.0));
}
