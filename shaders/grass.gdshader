// Grass blades: textured, fading out past fade_radius (plainest form).
shader_type spatial;
render_mode cull_disabled;

uniform sampler2D tex_grass : source_color;
uniform sampler2D noise_tex;
uniform float summit_height = 100.0;
uniform float fade_radius = 60.0;
global uniform vec3 pig_position;

void fragment() {
	ALBEDO = texture(tex_grass, UV).rgb * COLOR.rgb;
}
